using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests.Internal;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Checks that the free memory is at least the "minimum" option in GiB (default 2). Fails (or warns, with
/// "ErrorIsWarning") below it.
/// </summary>
public class FreeMemoryCheck : BaseSystemCheck
{
    public override string Name => "Free Memory";

    public override IReadOnlyList<string> Tags { get; } = [SystemCheckTags.Hardware];

    public override Task<bool> Initialize() => Task.FromResult(true);

    public override Task<(SystemCheckStatus, string?)> Run()
    {
        var free = OperatingSystem.IsLinux() ? MemoryInfo.ReadLinuxGib("MemAvailable") : SystemHelper.GetFreeMemoryGib();
        return Task.FromResult(MemoryInfo.Compare(free, Options, "Check.FreeMemoryCheck.Detail", defaultMinimum: 2));
    }
}
