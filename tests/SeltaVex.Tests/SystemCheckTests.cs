/*
 * Runs the system-check service against the real machine. A run is spawned from check types,
 * further checks with options are added, and RunChecks fills each result with a status and
 * details. The tests cover numbering, display names, ErrorIsWarning, profile selection by tag and
 * platform, and the port check naming who holds a busy port. Parallel test runs are turned off for
 * the whole assembly.
 */
using System.Net;
using System.Net.Sockets;
using Jalsavo.SeltaVex.Services.SystemCheck;
using Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeltaVex.Tests;

public class SystemCheckTests
{
    private readonly SystemCheckService service = new();

    [Fact]
    public async Task RunOnThisMachine_ReportsRealReadingsAndWindowsOnlyChecks()
    {
        // Six checks from types plus one added later give seven results, numbered from 1 in order.
        var run = service.SpawnSystemCheckRun(typeof(MinimumMemoryCheck), typeof(FreeMemoryCheck), typeof(DotNetRuntimeCheck),
            typeof(OperatingSystemCheck), typeof(ProcessorArchitectureCheck), typeof(UsbPnpInventoryCheck));
        // The added check carries its own display name, and its options are passed as strings.
        service.AddCheck(run, typeof(FreeMemoryCheck), new SystemCheckOptions { Options = { { "minimum", "100000" } }, ErrorIsWarning = true }, "Free Memory");

        await service.RunChecks(run);

        Assert.Equal([1, 2, 3, 4, 5, 6, 7], run.Results.Select(r => r.RunIdentifier));
        Assert.All(run.Results, r => Assert.False(string.IsNullOrEmpty(r.Details)));
        Assert.All(run.Results, r => Assert.Contains(r.Status, new[] { SystemCheckStatus.Passed, SystemCheckStatus.Warning, SystemCheckStatus.Failed }));
        Assert.Matches(@"\d+(\.\d)? GiB installed", run.Results[0].Details);
        Assert.Matches(@"\d+(\.\d)? GiB free", run.Results[1].Details);
        // The .NET runtime check must pass on whatever runtime runs the tests.
        Assert.Equal(SystemCheckStatus.Passed, run.Results[2].Status);
        Assert.Equal("Free Memory", run.Results[6].Check.LocalizedName);
        // no machine has 100000 GiB free; ErrorIsWarning turns the failure into a warning
        Assert.Equal(SystemCheckStatus.Warning, run.Results[6].Status);
        // Off Windows, the USB inventory is reported as unavailable rather than failing.
        if (!OperatingSystem.IsWindows())
        {
            Assert.Contains("only available on Windows", run.Results[5].Details);
            Assert.Contains("Linux", run.Results[3].Details);
        }
    }

    [Fact]
    public async Task RunChecks_IsFalseWhenACheckFails()
    {
        var run = service.SpawnSystemCheckRun();
        // Without ErrorIsWarning the unmet minimum counts as a failure, so RunChecks returns
        // false.
        service.AddCheck(run, typeof(MinimumMemoryCheck), new SystemCheckOptions { Options = { { "minimum", "100000" } } });

        Assert.False(await service.RunChecks(run));
    }

    [Fact]
    public void SpawnFromProfile_KeepsTaggedChecksOfThisPlatform()
    {
        // Every concrete type in the checks' assembly is offered, and the profile picks from it.
        var registry = typeof(DotNetRuntimeCheck).Assembly.GetTypes().Where(t => !t.IsAbstract);
        // An empty tag list keeps every check for this platform, so the firewall check appears
        // only on Windows.
        var run = service.SpawnFromProfile(new SystemCheckProfile { RequiredTags = [] }, registry);
        var checks = run.Results.Select(r => r.Check.GetType()).ToList();

        Assert.Contains(typeof(PortAvailabilityCheck), checks);
        Assert.Equal(OperatingSystem.IsWindows(), checks.Contains(typeof(FirewallCheck)));

        // With a tag required, every selected check carries that tag.
        var hardware = service.SpawnFromProfile(new SystemCheckProfile { RequiredTags = [SystemCheckTags.Hardware] }, registry);
        Assert.All(hardware.Results, r => Assert.Contains(SystemCheckTags.Hardware, r.Check.Tags));
        Assert.Contains(hardware.Results, r => r.Check is MinimumMemoryCheck);
    }

    [Fact]
    public async Task PortInUse_FailsAndNamesTheListener()
    {
        // Port 0 lets the system pick a free port, which the listener then holds.
        using var holder = new TcpListener(IPAddress.Loopback, 0);
        holder.Start();
        var port = ((IPEndPoint)holder.LocalEndpoint).Port;
        var run = service.SpawnSystemCheckRun();
        // The probe is limited to IPv4 loopback to match the listener's address.
        service.AddCheck(run, typeof(PortAvailabilityCheck), new SystemCheckOptions { Options = { { "Port", port.ToString() }, { "Probe", "ipv4-loopback" } } });

        await service.RunChecks(run);

        var result = run.Results.Single();
        Assert.Equal(SystemCheckStatus.Failed, result.Status);
        Assert.Contains("127.0.0.1 in use", result.Details);
        // The holder's pid is expected in the details only on Linux.
        if (OperatingSystem.IsLinux())
            Assert.Contains($"pid {Environment.ProcessId}", result.Details);
        Assert.False(run.Passed);
    }
}
