using System.Runtime.InteropServices;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Reports the .NET runtime the client is running on - a simple informational / sanity check. The minimum major
/// version defaults to 10 and is overridable via the "MinimumMajor" option, e.g.
/// <c>{ "Path": "…DotNetRuntimeCheck", "Options": { "MinimumMajor": "8" } }</c>.
/// </summary>
public class DotNetRuntimeCheck : BaseSystemCheck
{
    /// <summary>
    /// The option value is read as a string and parsed, so a non-numeric value silently falls back
    /// to the default.
    /// </summary>
    private const string MinimumMajorKey = "MinimumMajor";
    private const int DefaultMinimumMajor = 10;

    /// <summary>Runtime check - purely client-side.</summary>
    public override IReadOnlyList<string> Tags { get; } = ["kind:runtime"];

    public override string Name => ".NET Runtime";

    public override Task<bool> Initialize()
    {
        // Nothing to negotiate - it inspects the current process.
        return Task.FromResult(true);
    }

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        System.Version version = Environment.Version;
        // Missing Options, a missing key or an unparsable value all yield DefaultMinimumMajor
        // (10). Only the major version is compared, so 10.0.1 passes a minimum of 10.
        int minimumMajor = int.TryParse(Options?.Options.GetValueOrDefault(MinimumMajorKey), out int parsed) ? parsed : DefaultMinimumMajor;
        bool current = version.Major >= minimumMajor;

        string detail = $"{Environment.Version} ({RuntimeInformation.FrameworkDescription})";
        string value = (current ? PassedSymbol : "❌") + " " + RText.Get("Check.DotNetRuntimeCheck.Detail", detail, minimumMajor);
        // A runtime below the minimum is an Error unless the options set ErrorIsWarning to true;
        // null Options means Error.
        SystemCheckStatus status = current
            ? SystemCheckStatus.Passed
            : Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed;
        return Task.FromResult<(SystemCheckStatus, string?)>((status, value));
    }
}
