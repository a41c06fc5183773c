/*
 * Gives the whole test run one hub process and a headless Avalonia app. A module initializer
 * points XDG_DATA_HOME at a per-process temp folder before any test code runs, so the hub's data
 * stays out of the real profile. The assembly fixture then starts the hub on a free loopback port
 * and stops and disposes it at the end. Tests reach the hub through BaseUrl and Supervisor.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Jalsavo.ElementsHub.ControlPanel;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.Runtime;

[assembly: AssemblyFixture(typeof(ControlPanel.Tests.HubFixture))]
[assembly: AvaloniaTestApplication(typeof(ControlPanel.Tests.TestApp))]

namespace ControlPanel.Tests;

public static class TestApp
{
    /// <summary>
    /// AvaloniaTestApplication looks up this method to build the panel's App on the headless
    /// platform, so view tests render without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// One hub process for the run, started by the panel's supervisor on a free port, with its
/// per-user data (runtime descriptors, settings, lock file) under a temp folder.
/// </summary>
#pragma warning disable CA2255
public sealed class HubFixture : IAsyncLifetime
{
    /// <summary>
    /// The process id keeps concurrent test runs on one machine in separate folders.
    /// </summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "cp-tests-" + Environment.ProcessId);

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTempDataHome()
    {
        // LocalApplicationData follows XDG_DATA_HOME on Linux, for this process and the hubs it starts.
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    /// <summary>
    /// Climbs from the test's output folder to the hub project's Debug build, so the hub must be
    /// built before the tests run.
    /// </summary>
    public static string HubExecutable => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../006_JalsavoElementsHub/bin/Debug/net10.0", OperatingSystem.IsWindows() ? "ElementsHub.exe" : "ElementsHub"));

    public static HubRuntimeDirectory RuntimeDirectory => new(HubRuntimeDirectory.DefaultPath);

    public HubSupervisor Supervisor { get; private set; } = null!;

    public Uri BaseUrl => Supervisor.Status.BaseUrl!;

    /// <summary>
    /// Port 0 makes the OS pick an unused loopback port; the listener is disposed on return so the
    /// hub can bind it.
    /// </summary>
    public static int FreePort()
    {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task<HubSupervisor> StartHubAsync()
    {
        HubSupervisor supervisor = new(ControlPanelOptions.Parse(["--hub", HubExecutable, "--hub-port", FreePort().ToString()]), RuntimeDirectory);
        await supervisor.StartAsync();
        // On failure the message carries the state, the supervisor's message and the hub's last 15
        // output lines.
        Assert.True(supervisor.Status.State == HubState.Running,
            $"Hub not running ({supervisor.Status.State}, {supervisor.Status.Message}): " + string.Join(Environment.NewLine, supervisor.Output.Tail(15)));
        return supervisor;
    }

    public async ValueTask InitializeAsync() => Supervisor = await StartHubAsync();

    /// <summary>
    /// Scans for the mock Aesthetix and connects the first one found.
    /// </summary>
    public async Task<string> ConnectMockDeviceAsync()
    {
        using HttpClient http = new() { BaseAddress = BaseUrl };
        (await http.PostAsJsonAsync("v1/device-scans", new { deviceClass = "aesthetix-mock" })).EnsureSuccessStatusCode();

        // 50 polls, 100 ms apart, give the scan about five seconds to report a device.
        for (int i = 0; i < 50; i++)
        {
            var available = await http.GetFromJsonAsync<List<Dictionary<string, object>>>("v1/available-devices");
            if (available is [var first, ..])
            {
                string id = first["identifier"].ToString()!;
                (await http.PostAsJsonAsync("v1/devices", new { deviceIdentifier = id })).EnsureSuccessStatusCode();
                return id;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("No mock device found.");
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping comes before disposing, so the hub process ends before the supervisor is
        // released.
        await Supervisor.StopAsync();
        await Supervisor.DisposeAsync();
    }
}
