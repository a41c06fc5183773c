using System.Globalization;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests.Internal;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Checks that the installed memory is at least the "minimum" option in GiB (default 8). Fails (or warns, with
/// "ErrorIsWarning") below it.
/// </summary>
public class MinimumMemoryCheck : BaseSystemCheck
{
    public override string Name => "Minimum Memory";

    public override IReadOnlyList<string> Tags { get; } = [SystemCheckTags.Hardware];

    public override Task<bool> Initialize() => Task.FromResult(true);

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        var total = OperatingSystem.IsLinux() ? MemoryInfo.ReadLinuxGib("MemTotal") : SystemHelper.GetTotalMemoryGib();
        return Task.FromResult(MemoryInfo.Compare(total, Options, "Check.MinimumMemoryCheck.Detail"));
    }
}
