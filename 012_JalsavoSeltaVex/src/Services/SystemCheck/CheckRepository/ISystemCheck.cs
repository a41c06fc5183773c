using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository;

/// <summary>
/// Items can implement this to participate in a <see cref="CheckRepository.CheckRepository"/> and do the job
/// required of them.
/// </summary>
/// <remarks>
/// Below is an example of an implementation of <see cref="ISystemCheck"/>:
/// <code language="csharp">
/// public class FancyName: BaseSystemCheck
/// {
///     public override int Identifier => 100150;
///     public override string Name => "Some fancy check name";
///     // The Value can either be an opaque value like a version or something... Or a string encoded JSON object.
///     public override Task&lt;ValueTuple&lt;SystemCheckStatus, string?&gt;&gt; Run() { // code to check something }
/// }
/// </code>
/// </remarks>
public interface ISystemCheck
{
    /// <summary>
    /// All system checks need an identifier for use in filtering and identification. The recommended pattern for
    /// values is ######### where the first three digits are the team identifier in numeric form and the last
    /// six are the identifier of the check itself. For example 100001 could be 100 -> Development Team,
    /// 001 -> Version Check.
    /// </summary>
    int Identifier { get; }

    /// <summary>
    /// All system checks need a "name" - ex. Minimum Version Allowed
    /// </summary>
    string Name { get; }

    /// <summary>
    /// The localized caption of this check.
    /// </summary>
    string? LocalizedName { get; set; }

    /// <summary>
    /// All system checks can have options available... They make use of the following to decide how.
    /// </summary>
    SystemCheckOptions? Options { get; set; }

    /// <summary>
    /// This method is executed prior to Run. All system checks can perform heavier operations here such as
    /// downloads and loads as this item will execute prior to "Run". If this step does not pass system checks will fail everything.
    /// </summary>
    /// <returns>Succeeded (true) or Failed (false)</returns>
    Task<bool> Initialize();

    /// <summary>
    /// This method is executed after Initialize. This method processes the request to be performed by the check...
    /// </summary>
    Task<(SystemCheckStatus, string?)> Run();

    /// <summary>
    /// Free-form classification tags, e.g. <c>platform:windows</c>, <c>kind:runtime</c>, <c>kind:peripheral</c>.
    /// Defaults to none.
    /// </summary>
    IReadOnlyList<string> Tags => [];

    /// <summary>
    /// Order within a single tab's rows in the System-Checks UI. Ascending - lower values render first.
    /// Defaults to 0.
    /// </summary>
    int DisplayPriority => 0;

    /// <summary>
    /// An <see cref="IProgress{T}"/> updates progress on a particular check, such as percentage complete (0-100) and some text to go with it on what
    /// the check did... Only applicable to certain checks. By default there is none and assignments are ignored.
    /// </summary>
    IProgress<CheckProgress>? Progress
    {
        // The default getter always yields null, so a check that doesn't override Progress never
        // reports progress.
        get => null;
        // Assignments are deliberately discarded here; a check wanting progress must override both
        // accessors to keep the value.
        set { }
    }

    /// <summary>
    /// Maximum time <see cref="Run"/> is given before a <see cref="CheckRepository.CheckRepository"/> gives up on it
    /// rather than hanging the whole pass.
    /// Defaults to <see cref="SystemCheckDefaults.RunTimeout"/>. Override for a check that legitimately needs
    /// longer (a large download, a slow remote probe, ...).
    /// </summary>
    TimeSpan Timeout => SystemCheckDefaults.RunTimeout;
}

/// <summary>Shared defaults/bounds for <see cref="ISystemCheck"/> execution.</summary>
public static class SystemCheckDefaults
{
    /// <summary>
    /// Default cap on a single check's <see cref="ISystemCheck.Run"/> when no <see cref="ISystemCheck.Timeout"/>
    /// is declared. Generous enough for a download-and-run check, bounded so one hung probe can't wedge a run.
    /// </summary>
    public static readonly TimeSpan RunTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Cap on a single check's <see cref="ISystemCheck.Initialize"/>.
    /// </summary>
    public static readonly TimeSpan InitializeTimeout = TimeSpan.FromSeconds(30);
}
