using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Reports the OS and process architecture and verifies that the process architecture
/// is within the allowed set.
/// Use when: the deployment target is restricted to specific chipset (typically modern bit-64).
/// </summary>
/// <remarks>
/// Options: allow (optional, default "x64,arm64") - comma-separated list of allowed
/// architectures, case-insensitive. Any RuntimeInformation.ProcessArchitecture value
/// can be named (e.g. x64, arm64, x86, arm).
/// </remarks>
public class ProcessorArchitectureCheck : BaseSystemCheck
{
    public override IReadOnlyList<string> Tags { get; } = [SystemCheckTags.Hardware];

    public override string Name => "Processor Architecture";

    public override Task<bool> Initialize() => Task.FromResult(true);

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        Architecture processArch = RuntimeInformation.ProcessArchitecture;
        Architecture osArch = RuntimeInformation.OSArchitecture;

        // An option that is present but empty or all whitespace yields an empty allow set, so
        // every architecture fails; the default applies only when the option is missing or null.
        string allowed = Options?.Options.GetValueOrDefault("allow") ?? "x64,arm64";
        // Unparseable names are dropped silently; for "x64, ARM64, foo" the set is {X64, Arm64}.
        // Duplicates collapse in the set.
        HashSet<Architecture> allow = allowed
            .Split(',', global::System.StringSplitOptions.RemoveEmptyEntries | global::System.StringSplitOptions.TrimEntries)
            .Select(a => global::System.Enum.TryParse(a, ignoreCase: true, out Architecture parsed) ? (Architecture?)parsed : null)
            .Where(a => a.HasValue)
            .Select(a => a!.Value)
            .ToHashSet();

        // Only the process architecture decides the outcome; the OS architecture is reported but
        // never checked.
        bool chipsetIsValid = allow.Contains(processArch);
        string allowedList = string.Join(", ", allow.Select(a => a.ToString().ToLowerInvariant()));
        string detail = $"{(chipsetIsValid ? Constants.PassedSymbol : "❌")} {RText.Get("Check.ProcessorArchitectureCheck.Detail", processArch, osArch, allowedList)}";

        // ErrorIsWarning only softens a failure to a warning; it never turns a failure into a
        // pass.
        SystemCheckStatus status = chipsetIsValid
            ? SystemCheckStatus.Passed
            : (Options?.ErrorIsWarning == true ? SystemCheckStatus.Warning : SystemCheckStatus.Failed);
        return Task.FromResult((status, detail));
    }
}
