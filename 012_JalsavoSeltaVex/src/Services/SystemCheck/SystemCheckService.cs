using System.Globalization;
using AutomaticInterface;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck;

[GenerateAutomaticInterface]
public class SystemCheckService : ISystemCheckService
{
    public SystemCheckRun SpawnSystemCheckRun(params Type[] checkTypes)
    {
        var run = new SystemCheckRun();
        // An explicit null passed for the params array yields an empty run instead of a loop over
        // null.
        if ( checkTypes != null )
            AddChecks( run, checkTypes );

        return run;
    }

    public void AddChecks( SystemCheckRun checkRun, params Type[] checkTypes )
    {
        foreach (var checkType in checkTypes) 
            AddCheck(checkRun, checkType );
    }

    public ISystemCheck AddCheck( SystemCheckRun checkRun, Type checkType, SystemCheckOptions options = null, string localizedName = null )
    {
        // Checked before Activator so a wrong type gets an ArgumentException naming it; Activator
        // also needs a public parameterless constructor.
        if ( !typeof( ISystemCheck ).IsAssignableFrom( checkType ) )
            throw new ArgumentException( "Type " + checkType.FullName + " does not implement ISystemCheck", nameof( checkType ) );

        if ( Activator.CreateInstance( checkType ) is not ISystemCheck check )
            throw new InvalidOperationException( "Unable to create an instance of " + checkType.FullName );

        // Assigned even when null, so any options the check set in its constructor are replaced.
        check.Options = options;
        if ( localizedName != null )
            check.LocalizedName = localizedName;

        checkRun.AddSystemCheck( check );
        return check;
    }

    /// <summary>
    /// Registry-driven counterpart to <see cref="SpawnSystemCheckRun"/>: walks
    /// the registry, instantiates every <see cref="ISystemCheck"/>, keeps the
    /// ones that pass the profile's tag predicate AND apply to the host's
    /// platform, attaches profile overrides, and adds the survivors to a new
    /// <see cref="SystemCheckRun"/>.
    /// </summary>
    public SystemCheckRun SpawnFromProfile( SystemCheckProfile profile, IEnumerable<Type> registry )
    {
        var hostPlatform = SystemCheckTags.CurrentPlatform();
        var run          = new SystemCheckRun();

        foreach (var type in registry)
        {
            // Unlike AddCheck, registry entries that are not checks or cannot be instantiated are
            // skipped without an error.
            if ( !typeof( ISystemCheck ).IsAssignableFrom( type ) )
                continue;

            if ( Activator.CreateInstance( type ) is not ISystemCheck instance )
                continue;

            // An empty RequiredTags list matches every check.
            var hasAllRequired = profile.RequiredTags.All( required =>
                instance.Tags.Contains( required ) );
            if ( !hasAllRequired )
                continue;

            // Checks without any "platform:" tag run everywhere; with one or more, the host
            // platform must be among them, and a null host platform excludes them all.
            var platformMismatch = instance.Tags
                .Where( tag => tag.StartsWith( "platform:", StringComparison.Ordinal ) )
                .ToList();
            if ( platformMismatch.Count > 0 && ( hostPlatform == null
                                                 || !platformMismatch.Contains( hostPlatform ) ) )
                continue;

            // The override replaces the whole options object; checks without an override keep
            // their own Options.
            if ( profile.Overrides.TryGetValue( type, out var overrideOptions ) )
                instance.Options = overrideOptions;

            run.AddSystemCheck( instance );
        }

        return run;
    }

    public async Task<bool> RunChecks( SystemCheckRun checkRun,Action<SystemCheckResult> onCheckUpdated = null )
    {
        // snapshot the caller's culture once to capture for work to be done in the background thread
        var runCulture = CultureInfo.CurrentCulture;
        var runUiCulture = CultureInfo.CurrentUICulture;

        // Reapplied inside each worker delegate so check code formats and translates under the
        // caller's culture.
        void ApplyRunCulture() 
        {
            CultureInfo.CurrentCulture = runCulture;
            CultureInfo.CurrentUICulture = runUiCulture;
        }
        
        // Fixed English culture used for every DetailsEnglish text.
        var englishCulture = CultureInfo.GetCultureInfo("en-GB");

        // initialize all checks up front so every row is visible from the
        // start of the run; a hung Initialize is bounded by its own timeout
        // and must not abort the whole run
        foreach (var result in checkRun.Results)
        {
            ChangeStatus(result, SystemCheckStatus.Initializing, null, onCheckUpdated );

            // Initialize uses the per-check option timeout or the shared default, never the
            // check's own Timeout, which applies only to Run.
            var initializeTimeout = result.Check.Options?.Timeout ?? SystemCheckDefaults.InitializeTimeout;
            try
            {
                // WaitAsync throws TimeoutException once the limit passes; it stops the waiting,
                // not the Initialize work itself.
                await AsyncHelper.RunInThread( () =>
                {
                    ApplyRunCulture();
                    return result.Check.Initialize();
                }, exceptionAsResult: true )
                    .WaitAsync( initializeTimeout );
                    
                ChangeStatus( result, SystemCheckStatus.Initialized, null, onCheckUpdated );
            }
            catch ( TimeoutException )        
            {
                var (detailsLocalized, detailsEnglish) = Localize( "Check.TimedOut", runUiCulture, englishCulture,
                    /* args: */ Seconds( initializeTimeout ) );

                RLog.Warning( "Check {Check} timed out during Initialize after {Seconds}s",
                    result.Check.Name, Seconds( initializeTimeout ) );
                // Fail this check but let the rest of the validations continue
                ChangeStatus( result, SystemCheckStatus.Failed, detailsLocalized, onCheckUpdated,
                    detailsEnglish);
            }
            catch ( Exception ex )
            {
                // Exception text is not localized, so ChangeStatus stores the same text as the
                // English details.
                ChangeStatus( result, SystemCheckStatus.Failed, "Initialize threw " + ex.GetType()
                    .Name + ": " + ex.Message, onCheckUpdated );
            }
        }

        // now run the validations one by one 
        foreach (var result in checkRun.Results)
        {
            // Checks that failed during Initialize are not run and keep their Initialize failure
            // details.
            if ( result.Status == SystemCheckStatus.Failed )
                continue;

            // every check that runs gets its OWN recorder
            var recorder = new RText.Recorder();

            result.Check.Progress =
                new DelegateProgress<CheckProgress>( p =>
                {
                    // Out-of-range reports are pinned, e.g. 130 becomes 100 and -5 becomes 0.
                    result.Progress = Math.Clamp( p.Percent, 0, 100 );
                    // translate the check's message in the run's UI culture
                    result.ProgressText = RText.Render( p.Message, recorder, runUiCulture );

                    onCheckUpdated?.Invoke( result );
                } );

            ChangeStatus( result, SystemCheckStatus.Running, null, onCheckUpdated );

            // Per-check options take precedence over the check's own Timeout.
            var runTimeout = result.Check.Options?.Timeout ?? result.Check.Timeout;
            try
            {
                // run on a worker thread under the caller's culture
                var (status, details) = await AsyncHelper.RunInThread( async () =>
                {
                    ApplyRunCulture();
                    // Messages are recorded into this check's recorder while it runs, so its
                    // progress and details can be rendered in both cultures below.
                    using (RText.Record(recorder))
                        return await result.Check.Run();
                }, exceptionAsResult: true )
                    .WaitAsync( runTimeout );

                var detailsLocalized = details;
                var detailsEnglish   = details;
                // Null or empty details are passed through without rendering.
                if ( !string.IsNullOrEmpty( details ) )
                {
                    // render the details in the UI culture and in English
                    detailsLocalized = RText.Render( details, recorder, runUiCulture );
                    detailsEnglish   = RText.Render( details, recorder, englishCulture );
                }

                ChangeStatus( result, status, detailsLocalized, onCheckUpdated, detailsEnglish);
            }
            catch ( TimeoutException )
            {
                var (detailsLocalized, detailsEnglish) = Localize( "Check.TimedOut", runUiCulture, englishCulture,
                        /* args: */ Seconds( runTimeout ) );

                RLog.Warning( "Check {Check} timed out after {Seconds}s", result.Check.Name,
                    Seconds( runTimeout ) );

                ChangeStatus( result, SystemCheckStatus.Failed, detailsLocalized, onCheckUpdated,
                    detailsEnglish);
            }
            catch ( Exception ex )
            {
                ChangeStatus( result, SystemCheckStatus.Failed, "Check threw " + ex.GetType()
                    .Name + ": " + ex.Message, onCheckUpdated );
            }
        }
        // False once any check failed, including those that failed or timed out during Initialize.
        return checkRun.Passed;
    }

    /// <summary>
    /// Whole seconds, at least 1, e.g. 0.4s gives 1 and 90.9s gives 90.
    /// </summary>
    private static int Seconds( TimeSpan timeout ) => Math.Max( 1, (int) timeout.TotalSeconds );

    /// <summary>
    /// Resolves an infrastructure message (e.g. the timed-out note) in the
    /// given UI culture and in English. It is not recorded; only check
    /// messages are.
    /// </summary>
    private static (string Localized, string English) Localize( string key, CultureInfo uiCulture,
        CultureInfo englishCulture, params object[] args )
    {
        // Both cultures are restored in finally, even when RText.Get throws.
        var runUi      = CultureInfo.CurrentUICulture;
        var runCulture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = uiCulture;
            var localized = RText.Get( key, args );

            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = englishCulture;
            return ( localized, RText.Get( key, args ) );
        }
        finally
        {
            CultureInfo.CurrentUICulture = runUi;
            CultureInfo.CurrentCulture   = runCulture;
        }
    }

    private void ChangeStatus( SystemCheckResult checkResult, SystemCheckStatus status,
        string details, Action<SystemCheckResult> onCheckUpdated,
        string detailsEnglish = null)
    {
        checkResult.Status  = status;
        checkResult.Details = details;
        checkResult.DetailsEnglish = detailsEnglish ?? details;

        onCheckUpdated?.Invoke( checkResult );
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to the SynchronizationContext captured at
    /// construction, this calls the handler synchronously on the reporting thread.
    /// </summary>
    private sealed class DelegateProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;
        public DelegateProgress( Action<T> report ) => this.report = report;
        public void Report( T value )               => report( value );
    }
}
