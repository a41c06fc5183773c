/*
 * Builds a one-line description of the host operating system and checks its major version against
 * a configurable minimum. Run picks a description per platform; on Windows it combines a
 * feature-level name or a build-based fallback with the registry display version. The major
 * version from Environment.OSVersion is then compared with the "MinimumMajor" option to choose
 * Passed, Warning or Failed.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Reports the host operating system as <c>kind:os</c> context: the name (Windows feature-level on Windows),
/// display version and build. Fails (or warns, with "ErrorIsWarning") when the major version is below the
/// "MinimumMajor" option (default 10).
/// </summary>
public class OperatingSystemCheck : BaseSystemCheck
{
    public override string Name => "Operating System";
    public override IReadOnlyList<string> Tags { get; } = ["kind:os"];

    public override Task<bool> Initialize()
    {
        return Task.FromResult(true);
    }

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        var version = Environment.OSVersion;
        string description;
        if (OperatingSystem.IsWindows())
        {
            var feature = SystemHelper.GetOsInfoWindows();
            var display = GetWindowsDisplayVersion();
            var build = version.Version.Build;
            // Builds at 22000 or higher are labelled Windows 11, the rest Windows 10; for example,
            // build 22631 gives "Windows 11" and 19045 gives "Windows 10".
            var fallback = $"Windows {(build >= 22000 ? 11 : 10)}";
            // The feature name is used unless it is null, empty or "unknown".
            var osName = feature != "unknown" && !string.IsNullOrEmpty(feature) ? feature! : fallback;
            description = display != null
                ? RText.Get("Check.OperatingSystemCheck.BuildWithVersion", osName!, display, build)
                : RText.Get("Check.OperatingSystemCheck.Build", osName!, build);
        }
        else if (OperatingSystem.IsMacOS())
            description = $"macOS {version.Version}";
        else if (OperatingSystem.IsLinux())
            description = $"Linux ({version.VersionString})";
        else
            description = version.VersionString;

        // A missing or non-integer option falls back to 10, and so does a null Options.
        var minimum = int.TryParse(Options?.Options.GetValueOrDefault("MinimumMajor"), out var minimumMajor)
            ? minimumMajor
            : 10;

        // Only the major component counts, so minor and build numbers never affect the result.
        var meetsMinimum = version.Version.Major >= minimum;
        var lines = (meetsMinimum ? PassedSymbol : "❌") + " " +
                    RText.Get("Check.OperatingSystemCheck.Detail", description, version.Version.Major, minimum);
        // ErrorIsWarning matters only when the minimum is not met; otherwise the check passes.
        var status = !meetsMinimum
            ? Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed
            : SystemCheckStatus.Passed;

        return Task.FromResult((status, lines));
    }

    /// <summary>
    /// Reads the Windows display version (e.g. "23H2") from the registry; null when unavailable or not on Windows.
    /// </summary>
    private static string? GetWindowsDisplayVersion()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            // A missing key or a non-string value yields null, so the build-only text is used.
            return key?.GetValue("DisplayVersion") as string;
        }
        catch
        {
            return null;
        }
    }
}
