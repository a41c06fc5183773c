using System.Collections.Concurrent;
using Zalralix.Analysis;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Services.Analysis;

/// <summary>Holds the built-in measurement-analysis <see cref="IAnalysisExtension">extensions</see>: the set of discovered ones, the per-database
/// enable / disable state kept against the table configuration, and the per-bundle active state and configuration stored in the measurement bundle.</summary>
public class ExtensionRegistry : IExtensionRegistry
{
    private readonly ITableConfigurationService _tableConfiguration;
    private readonly ILicenceManagerService _licences;
    private readonly ConcurrentDictionary<string, bool> _availability = new();

    public ExtensionRegistry( IEnumerable<IAnalysisExtension> extensions, ITableConfigurationService tableConfiguration, ILicenceManagerService licences )
    {
        _tableConfiguration = tableConfiguration;
        _licences = licences;

        var (ordered, problems) = Order( extensions.ToList() );
        Extensions = ordered;
        Problems = problems;

        foreach ( var problem in problems )
        {
            RLog.Warning( "Analysis extension {ExtensionId} is not offered: {Reason}", problem.ExtensionId, problem.Message );
        }

        // Re-check the licences the next time availability is asked: a feature may have been sold or withdrawn meanwhile
        _licences.LicencesChanged += ( _, _ ) =>
        {
            _availability.Clear();
            // A null extension id and a null bundle id are passed, meaning every extension and
            // every bundle may have changed.
            OnActivationChanged?.Invoke( null, null );
        };
    }

    public IReadOnlyList<IAnalysisExtension> Extensions { get; }

    public IReadOnlyList<ExtensionProblem> Problems { get; }

    public event Action<string?, string?>? OnActivationChanged;

    public IAnalysisExtension? Find( string extensionId ) => Extensions.FirstOrDefault( extension => extension.Info.Id == extensionId );

    /// <summary>
    /// A metric belongs to an extension when its id starts with that extension's prefix. Order()
    /// keeps prefixes from overlapping, so at most one extension matches.
    /// </summary>
    public bool IsExtensionMetricId( string? metricId ) => metricId is not null
        && Extensions.Any( extension => metricId.StartsWith( extension.Info.MetricIdPrefix, StringComparison.Ordinal ) );

    /// <summary>
    /// The original bundle is returned unchanged when it has no extension metrics. Otherwise a copy
    /// gets a new metrics list and the input is left untouched.
    /// </summary>
    public MeasurementBundle StripExtensionMetrics( MeasurementBundle bundle ) =>
        bundle.Metrics.Any( metric => IsExtensionMetricId( metric.MetricId ) )
            ? bundle with { Metrics = bundle.Metrics.Where( metric => !IsExtensionMetricId( metric.MetricId ) ).ToList() }
            : bundle;

    public async Task<bool> IsAvailable( string extensionId )
    {
        var extension = Find( extensionId );
        if ( extension is null )
            return false;

        var featureId = extension.Info.LicenceFeatureId;
        // An extension without a licence feature is always available and is never cached.
        if ( string.IsNullOrEmpty( featureId ) )
            return true;

        // The cache keeps false results too. It is emptied only when licences change, so repeated
        // calls do not query the licence manager.
        if ( _availability.TryGetValue( extensionId, out var known ) )
            return known;

        var available = await _licences.IsFeatureLicensed( featureId );
        _availability[extensionId] = available;
        return available;
    }

    public async Task<bool> IsEnabled( string extensionId )
    {
        // An unknown id counts as disabled, even if the database does not list it.
        var known = Find( extensionId ) is not null;
        if ( known )
            known = !( await _tableConfiguration.GetDisabledExtensionIds() ).Contains( extensionId );

        return known;
    }

    public async Task SetEnabled( string extensionId, bool enabled )
    {
        // Enabling removes the id and disabling adds it. An unknown id can be added to the
        // disabled list, because this method does not check for it.
        var disabled = ( await _tableConfiguration.GetDisabledExtensionIds() ).ToHashSet();
        var changed = enabled
            ? disabled.Remove( extensionId )
            : disabled.Add( extensionId ); // Already in the desired state: nothing to save and nobody to tell
        // Nothing is saved and no event is raised when the state does not change.
        if ( !changed )
            return;

        // The ids are saved sorted ordinally, so the same set is always stored the same way.
        await _tableConfiguration.SaveDisabledExtensionIds( disabled.Order( StringComparer.Ordinal ).ToList() );
        OnActivationChanged?.Invoke( extensionId, null );
    }

    public bool IsActiveInBundle( MeasurementBundle bundle, string extensionId )
    {
        var stored = bundle.Extensions.FirstOrDefault( entry => entry.ExtensionId == extensionId );
        // With no stored entry, the extension's default applies. An unknown id is never active.
        return stored is null ? ( Find( extensionId ) )?.Info.ActiveByDefault == true : stored.IsActive;
    }

    public bool IsSwitchedInBundle( MeasurementBundle bundle, string extensionId ) =>
        bundle.Extensions.Any( entry => entry.ExtensionId == extensionId );

    public bool SetActiveInBundle( MeasurementBundle bundle, string extensionId, bool active )
    {
        var stored = bundle.Extensions.FirstOrDefault( entry => entry.ExtensionId == extensionId );
        if ( stored is null )
        {
            // The first switch always stores an entry, even when it matches the default. This
            // records that the bundle was switched explicitly.
            bundle.Extensions.Add( new StoredExtension { ExtensionId = extensionId, IsActive = active } );
            return true;
        }

        if ( stored.IsActive == active )
            return false;

        stored.IsActive = active;
        return true;
    }

    public void NotifyActivationChanged( string? extensionId, string? bundleId ) => OnActivationChanged?.Invoke( extensionId, bundleId );

    public ExtensionConfiguration GetConfiguration( MeasurementBundle bundle, string extensionId )
    {
        // The bundle's own configuration wins, then the extension's built-in default. The database
        // default is not consulted here.
        var json =
                ( bundle.Extensions.FirstOrDefault( entry => entry.ExtensionId == extensionId ) )?.Configuration
             ?? Find( extensionId )?.DefaultConfiguration;
        return new ExtensionConfiguration( json );
    }

    public async Task<ExtensionConfiguration> GetDatabaseDefault( string extensionId )
    {
        var defaults = await _tableConfiguration.GetExtensionDefaults();
        return defaults.TryGetValue( extensionId, out var json )
            ? new ExtensionConfiguration( json )
            : new ExtensionConfiguration( Find( extensionId )?.DefaultConfiguration );
    }

    public async Task SetDatabaseDefault( string extensionId, string? json )
    {
        var defaults = await _tableConfiguration.GetExtensionDefaults();
        // A null configuration removes the database default, so GetDatabaseDefault falls back to
        // the built-in default.
        if ( json is null )
        {
            defaults.Remove( extensionId );
        }
        else
        {
            // Keep the canonical rendering (see ExtensionConfiguration.Json) so two exports of the same configuration compare equal
            defaults[extensionId] = new ExtensionConfiguration( json ).Json;
        }

        await _tableConfiguration.SaveExtensionDefaults( defaults );
    }

    public bool SetConfigurationInBundle( MeasurementBundle bundle, string extensionId, string? json )
    {
        var normalized = new ExtensionConfiguration( json ).Json;
        var stored = bundle.Extensions.FirstOrDefault( entry => entry.ExtensionId == extensionId );
        if ( stored is null )
        {
            // A configuration written before any activation keeps the current effective active
            // state, which is the default. Without this, an implicit default-active extension
            // would be stored as inactive.
            bundle.Extensions.Add( new StoredExtension { ExtensionId = extensionId, IsActive = IsActiveInBundle( bundle, extensionId ), Configuration = normalized } );
            return true;
        }

        // Both sides are compared in canonical form. A stored document that differs only in
        // rendering therefore reports no change and is not rewritten.
        if ( new ExtensionConfiguration( stored.Configuration ).Json == normalized )
            return false;

        stored.Configuration = normalized;
        return true;
    }

    public async Task<IReadOnlyList<ActiveExtension>> GetActiveExtensions( MeasurementBundle bundle )
    {
        // With no extensions, the table configuration is not read.
        if ( Extensions.Count == 0 )
            return [];

        var disabled = ( await _tableConfiguration.GetDisabledExtensionIds() ).ToHashSet();
        var active = new List<ActiveExtension>();
        var activeIds = new HashSet<string>();
        foreach ( var extension in Extensions )
        {
            var id = extension.Info.Id;
            var run =
                !disabled.Contains( id )
                && IsActiveInBundle( bundle, id )
                && extension.Info.DependsOn.All( activeIds.Contains ) // Order() already guarantees the dependencies appear first
                && await IsAvailable( id );
            if ( run )
            {
                active.Add( new ActiveExtension( extension, GetConfiguration( bundle, id ) ) );
                activeIds.Add( id );
            }
        }

        return active;
    }

    /// <summary>Sorts <paramref name="extensions"/> so that each one comes after everything it depends on, after dropping the ones that cannot run - id missing, id clash,
    /// metric id prefix claimed twice, dependency missing.
    /// The sort is stable except where a dependency imposes otherwise, so the order the discovery reports is otherwise kept.</summary>
    private static (List<IAnalysisExtension> Ordered, List<ExtensionProblem> Problems) Order( List<IAnalysisExtension> extensions )
    {
        var problems = new List<ExtensionProblem>();

        // 1 - Drop whatever cannot run at all: an empty or missing id, an id already used, a claimed metric id prefix.
        var candidates = new Dictionary<string, IAnalysisExtension>();
        foreach ( var extension in extensions )
        {
            var info = extension.Info;
            if ( string.IsNullOrWhiteSpace( info.Id ) )
            {
                // Without an id, the type name identifies the problem.
                problems.Add( new ExtensionProblem( extension.GetType().Name, "The extension has no id." ) );
            }
            else if ( candidates.ContainsKey( info.Id ) )
            {
                problems.Add( new ExtensionProblem( info.Id, "Another extension is registered with the same id." ) );
            }
            else if ( string.IsNullOrWhiteSpace( info.MetricIdPrefix ) )
            {
                problems.Add( new ExtensionProblem( info.Id, "The extension declares no metric id prefix." ) );
            }
            else if ( candidates.Values.FirstOrDefault( other => Overlaps( other.Info.MetricIdPrefix, info.MetricIdPrefix ) ) is { } other )
            {
                problems.Add( new ExtensionProblem( info.Id, $"Its metric id prefix overlaps the one of {other.Info.Id}." ) );
            }
            else
            {
                candidates[info.Id] = extension;
            }
        }

        // 2 - Drop whatever is waiting on a dependency which has just been dropped, until there is nothing left to drop
        bool dropped;
        // Dropping one extension can leave a later one without a dependency, so the pass repeats
        // until a full pass removes nothing. Example: C depends on B and B depends on a missing A.
        // Whether C is dropped in the same pass as B or in the next one depends on enumeration
        // order.
        do
        {
            dropped = false;
            // The loop works on a snapshot, because it removes entries from the dictionary it
            // reads.
            foreach ( var extension in candidates.Values.ToList() )
            {
                if ( extension.Info.DependsOn.FirstOrDefault( dependency => !candidates.ContainsKey( dependency ) ) is { } missing )
                {
                    candidates.Remove( extension.Info.Id );
                    problems.Add( new ExtensionProblem( extension.Info.Id, $"It depends on {missing}, which is not available." ) );
                    dropped = true;
                }
            }
        } while ( dropped );

        // 3 - Kahn's algorithm over the survivors, in the order the discovery reported them. A dependency listed twice counts once: its entry would otherwise never reach zero.
        var accepted = extensions.Where( extension => extension.Info.Id is { } id && candidates.TryGetValue( id, out var kept ) && ReferenceEquals( kept, extension ) ).ToList();
        // Each entry counts the distinct dependencies not yet placed; an extension becomes ready
        // when its count reaches zero. Example: C depends on A and B, so it starts at 2 and is
        // queued after both A and B are dequeued.
        var remaining = accepted.ToDictionary( extension => extension.Info.Id, extension => extension.Info.DependsOn.Distinct().Count() );
        var ready = new Queue<IAnalysisExtension>( accepted.Where( extension => remaining[extension.Info.Id] == 0 ) );
        var ordered = new List<IAnalysisExtension>();
        while ( ready.TryDequeue( out var next ) )
        {
            ordered.Add( next );
            foreach ( var dependent in accepted.Where( extension => extension.Info.DependsOn.Distinct().Contains( next.Info.Id ) ) )
            {
                if ( --remaining[dependent.Info.Id] == 0 )
                    ready.Enqueue( dependent );
            }
        }

        // Anything Kahn's algorithm never placed still has an unplaced dependency, which can only
        // be another survivor. Those survivors therefore wait on each other in a cycle.
        foreach ( var extension in accepted.Where( extension => !ordered.Contains( extension ) ) )
        {
            problems.Add( new ExtensionProblem( extension.Info.Id, "Its dependencies form a cycle." ) );
        }

        return ( ordered, problems );
    }

    /// <summary>True when one of the two strings starts with the other: the claimed metric id prefixes of the two extensions then meet on a metric id, and the measurement
    /// data cannot say which one fed it. Ordinal comparison - the notation of the prefixes already is a convention, not a display.</summary>
    private static bool Overlaps( string first, string second ) => first.StartsWith( second, StringComparison.Ordinal ) || second.StartsWith( first, StringComparison.Ordinal );
}
