/*
 * Runs the program's start-up and outside services against a data root that TestData sets up once,
 * when the module loads, before any configuration is read. TestData also picks the port the MCP
 * server will use and builds hosts the way the program joins its services. The tests follow the
 * start window from the first start to Home, hand arguments between two instances, start the MCP
 * server after sign-in, check that every injected page service is registered and that measurements
 * need the licence. Other tests migrate older settings files and drive a hub process started from
 * its built assembly. All of them share files in the data root, so the tests run one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using CorUI;
using CorUI.Services.Keychain;
using Jalsavo.SeltaVex.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TestApp.Host;
using Xunit;
using Zalralix;
using Zalralix.Host;
using Zalralix.Host.Services;
using Zalralix.Mcp;
using Zalralix.NativeCore;
using Zalralix.Pages;
using Zalralix.Services;
using Zalralix.Services.Legal;
using ElementsHub.Runs;
using Zalralix.TestDoubles;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalralixHost.Tests;

/// <summary>
/// The data root of the whole test run, set the way Program.Main sets it from ZALRALIX_DATA_PATH
/// before anything reads the configuration path. The identity provider is pointed at a closed local
/// port, and the licence platform and marketplace are switched off, so nothing leaves this machine.
/// </summary>
internal static class TestData
{
    /// <summary>
    /// Reading Root from the initializer runs this field's initializer first, so the folder exists
    /// before anything is written to it.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("zalralix-host-").FullName;
    /// <summary>
    /// Chosen once for the run and written into mcp-settings.json, so the MCP test knows which port
    /// to connect to.
    /// </summary>
    public static readonly int McpPort = FreePort();

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("ZALRALIX_DATA_PATH", Root);
        Constants.ConfigureApplicationConfigPath(Environment.GetEnvironmentVariable("ZALRALIX_DATA_PATH")!);
        File.WriteAllText(Path.Combine(Root, "identity-settings.json"), """{ "Authority": "http://127.0.0.1:9" }""");
        // In a $$ raw string, single braces are literal JSON and double braces interpolate the
        // port.
        File.WriteAllText(Path.Combine(Root, "mcp-settings.json"), $$"""{ "Enabled": true, "Port": {{McpPort}} }""");
        Directory.CreateDirectory(Path.Combine(Root, "Settings"));
        File.WriteAllText(Path.Combine(Root, "Settings", "LicencePlatform.json"), """{ "baseUrl": "" }""");
        File.WriteAllText(Path.Combine(Root, "Settings", "Marketplace.json"), """{ "baseUrl": "" }""");
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system assign a free loopback port, which is read back before
        // the listener is stopped.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The services as App.OnStartup joins them, with the browser services of CorUI and a keychain in
    /// memory where the Windows build adds the WPF ones (AddWpf); a test's own setup comes last.
    /// </summary>
    public static IHost BuildHost(Action<IServiceCollection>? setup = null)
    {
        // Host here is the Microsoft.Extensions.Hosting factory.
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddCorUIWeb();
        builder.Services.AddSingleton<IKeychainService, MemoryKeychain>();
        builder.Services.AddSingleton<CorUI.Services.Window.IWindowService, NoWindows>();
        ZalralixHostApp.RegisterServices(builder);
        // The test's setup runs after RegisterServices, so its registrations take precedence on a
        // single resolve.
        setup?.Invoke(builder.Services);
        return builder.Build();
    }

    /// <summary>
    /// An account that signed in before: remembered, active and with its refresh token in the
    /// keychain. The provider is unreachable here, so the session goes on offline.
    /// </summary>
    public static void SignInAccount(IServiceProvider services, string subject)
    {
        // The account is remembered, made active, and then gets its refresh token under the key
        // AccountTokenStore gives for the subject.
        var directory = services.GetRequiredService<AccountDirectory>();
        directory.Remember(new UserProfile { Subject = subject, Name = "Test User" });
        directory.SetActive(subject);
        services.GetRequiredService<IKeychainService>().Store(AccountTokenStore.KeyFor(subject), "refresh-token").Wait();
    }
}

public class StartChainTests
{
    [Fact]
    public void StartWindowGoesThroughFirstStartTermsAndSignInToHome()
    {
        // Clears the three stores, so the chain starts from a first start. File.Delete does not
        // throw when a file is missing.
        foreach (var state in new[] { "first-start.json", "terms-acceptance.json", "accounts.json" })
            File.Delete(Path.Combine(TestData.Root, state));

        // This host is disposed before the restart, so the second host reads only what the first
        // one wrote to the data root.
        using (var host = TestData.BuildHost())
        {
            var app = host.Services.GetRequiredService<ICorUIApplication>();
            // StartWindow is read again after each step and changes as each store changes.
            Assert.IsType<FirstStartWizard>(app.StartWindow);

            host.Services.GetRequiredService<IFirstStartService>().MarkCompleted();
            Assert.IsType<TermsWindow>(app.StartWindow);

            host.Services.GetRequiredService<ITermsAcceptance>().Accept();
            Assert.IsType<SignInScreen>(app.StartWindow);

            TestData.SignInAccount(host.Services, "start-chain-user");
        }

        // The next start reads the stores from the data root and opens Home for the remembered account.
        Assert.True(File.Exists(Path.Combine(TestData.Root, "first-start.json")));
        using var restarted = TestData.BuildHost();
        Assert.IsType<Home>(restarted.Services.GetRequiredService<ICorUIApplication>().StartWindow);
    }

    [Fact]
    public async Task SecondStartHandsItsArgumentsToTheFirst()
    {
        // Within the process, the first claim succeeds and the second one is refused.
        Assert.True(SingleInstance.TryClaimPrimary());
        Assert.False(SingleInstance.TryClaimPrimary());

        var received = new TaskCompletionSource<string[]>();
        // TrySetResult keeps the first set of arguments and ignores any later one.
        SingleInstance.Listen(arguments => received.TrySetResult(arguments));
        SingleInstance.SendToPrimary(["--lang=de", "data/sample.raa", "zalralix://intent/navigate?target=home&v=1"]);

        // WaitAsync throws a TimeoutException after 20 seconds if nothing arrives.
        var arguments = await received.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The relative file path arrives as a full path, while the flag and the intent link arrive
        // unchanged.
        Assert.Equal(["--lang=de", Path.GetFullPath("data/sample.raa"), "zalralix://intent/navigate?target=home&v=1"], arguments);
    }

    [Fact]
    public async Task McpServerStartsOnceSignedIn()
    {
        using var host = TestData.BuildHost();
        // Completes the start chain on this host, so it counts as signed in.
        host.Services.GetRequiredService<IFirstStartService>().MarkCompleted();
        host.Services.GetRequiredService<ITermsAcceptance>().Accept();
        TestData.SignInAccount(host.Services, "mcp-user");

        var mcp = host.Services.GetRequiredService<McpServerController>();
        Assert.False(mcp.IsRunning);
        // The server starts in the background, so the test polls for it.
        host.Services.GetRequiredService<SessionCoordinator>().StartExternalAccessWhenSignedIn();

        // Up to 200 polls of 100 ms each, which is 20 seconds.
        for (var waited = 0; !mcp.IsRunning && waited < 200; waited++)
            await Task.Delay(100);
        Assert.True(mcp.IsRunning, mcp.LastError);
        using var client = new TcpClient();
        // A connection to the configured port shows that the server is really listening.
        await client.ConnectAsync(IPAddress.Loopback, TestData.McpPort);
        await mcp.StopAsync(CancellationToken.None);
    }

    [Fact]
    public void EveryServiceThePagesInjectIsRegistered()
    {
        using var host = TestData.BuildHost();
        var registered = host.Services.GetRequiredService<IServiceProviderIsService>();
        // Every component type in the window's assembly, public or not, with the types of all its
        // properties marked with Inject.
        var missing = typeof(ZalralixWindow).Assembly.GetTypes()
            .Where(type => typeof(IComponent).IsAssignableFrom(type))
            .SelectMany(type => type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(property => property.IsDefined(typeof(InjectAttribute)))
            .Select(property => property.PropertyType)
            // The renderer supplies the JS runtime and navigation in each window.
            .Where(type => type != typeof(Microsoft.JSInterop.IJSRuntime) && type != typeof(NavigationManager))
            .Where(type => !type.ContainsGenericParameters && !registered.IsService(type))
            .Distinct()
            .Select(type => type.FullName)
            .ToList();
        // Any injected type that is not registered appears by full name in the failure.
        Assert.Empty(missing);
    }

    [Fact]
    public async Task MeasurementsNeedTheZalralixLicence()
    {
        using var host = TestData.BuildHost();
        var measurements = host.Services.GetRequiredService<IMeasurementService>();
        // This host leaves the licence as registered, which is not unlocked. ThrowsAnyAsync also
        // accepts derived exceptions, and IsRequired decides whether the one thrown is the licence
        // refusal.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => measurements.GetMeasurementBundles());
        Assert.True(ZalralixLicence.IsRequired(refused), refused.ToString());
    }
}

public class SettingsStoreTests
{
    [Fact]
    public void TermsOfAnEarlierVersionAreAskedAgain()
    {
        var path = Path.Combine(TestData.Root, "terms-acceptance.json");
        // Accept writes the current version to the store's file. New store instances read it back
        // from that file.
        new TermsAcceptanceStore().Accept();
        Assert.True(new TermsAcceptanceStore().IsAccepted);

        // A stored version other than the current one counts as not accepted.
        File.WriteAllText(path, """{ "Version": "2020-01-01" }""");
        Assert.False(new TermsAcceptanceStore().IsAccepted);
    }

    [Fact]
    public void EarlierHubDeviceClassNameIsMigrated()
    {
        var path = Path.Combine(TestData.Root, "elements-hub-settings.json");
        File.WriteAllText(path, """{ "DeviceClass": "Aesthetix-Inline", "HubPort": 42050 }""");

        // Load maps the old device class name to aido, keeps the other values and writes the new
        // name back into the file.
        var settings = ElementsHubSettingsStore.Load();
        Assert.Equal("aido", settings.DeviceClass);
        Assert.Equal(42050, settings.HubPort);
        Assert.Contains("\"aido\"", File.ReadAllText(path));
        // Removes the file so later tests start from the default settings.
        File.Delete(path);
    }
}

public class ElementsHubTests
{
    [Fact]
    public async Task HubServiceReadsTheDevicesOfTheBuiltHub()
    {
        var port = TestData.FreePort();
        var hubDll = HubAssembly();
        var home = Directory.CreateTempSubdirectory("zalralix-hub-home-").FullName;
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(hubDll);
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://127.0.0.1:{port}");
        // The hub gets its own home and data folders in a temporary directory, so its files stay
        // apart from the user's.
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        using var hub = Process.Start(start)!;
        // The redirected output and error are read and dropped, so that full pipes do not stall
        // the hub.
        hub.OutputDataReceived += (_, _) => { };
        hub.ErrorDataReceived += (_, _) => { };
        hub.BeginOutputReadLine();
        hub.BeginErrorReadLine();
        try
        {
            ElementsHubSettingsStore.Save(new ElementsHubSettingsStore.Settings { HubUrl = $"127.0.0.1:{port}" });
            using var host = TestData.BuildHost();
            var service = Assert.IsType<ElementsHubService>(host.Services.GetRequiredService<IElementsHubService>());
            Assert.Equal($"http://127.0.0.1:{port}", service.HubUrl);

            string? version = null;
            // Retries up to 60 times, 500 ms apart, about 30 seconds in all, while the hub starts.
            for (var attempt = 0; version == null && attempt < 60; attempt++)
            {
                version = await service.CheckConnection();
                if (version == null) await Task.Delay(500);
            }
            Assert.NotNull(version);
            Assert.Contains(await service.GetDeviceClasses(), deviceClass => deviceClass is { Identifier: "glossmeter-mock", IsMock: true });

            using var scanning = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            ElementsHubDevice? found = null;
            // The scan yields batches of devices, and the loop leaves at the first batch that is
            // not empty or when 60 seconds pass.
            await foreach (var devices in service.ScanForDevices("glossmeter-mock", scanning.Token))
            {
                if ((found = devices.FirstOrDefault()) != null) break;
            }
            Assert.NotNull(found);

            var changed = false;
            // Records whether connecting raises ConnectedDevicesChanged.
            service.ConnectedDevicesChanged += (_, _) => changed = true;
            var connected = await service.ConnectDevice(found.Identifier);
            Assert.Equal(found.SerialNumber, connected.SerialNumber);
            Assert.True(changed);
            Assert.Contains(service.ConnectedDevices, device => device.Identifier == found.Identifier);
            Assert.Contains(await service.GetMeasurementTriggers(found.Identifier), trigger => trigger.Identifier == "measure");

            // A run on the hub, followed to its end through the run service as registered.
            var runs = host.Services.GetRequiredService<IHubRunService>();
            // A run of 2 readings taken 100 ms apart.
            var run = await runs.Start(found.Identifier, new HubRunStart { Count = 2, IntervalMs = 100 }, CancellationToken.None);
            var events = new List<HubRunEvent>();
            using (var following = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                await foreach (var @event in runs.Follow(found.Identifier, run.Identifier, 0, following.Token))
                    events.Add(@event);
            Assert.Equal(2, events.OfType<HubRunReading>().Count());
            // The last event is the run's end, with the state completed and 2 readings.
            var end = Assert.IsType<HubRunEnd>(events[^1]);
            Assert.Equal(("completed", 2L), (end.Status.State, end.Status.Readings));

            // A bare hub is stopped through its exit endpoint; the launcher waits until its port is free.
            await ElementsHubLauncher.Stop(hubDll, port, TimeSpan.FromSeconds(30));
            Assert.False(await ElementsHubLauncher.IsListening(port));
            Assert.True(hub.WaitForExit(30_000));
        }
        finally
        {
            // Kills the hub and its child processes if the test left it running, then removes the
            // settings file that the test saved.
            if (!hub.HasExited) hub.Kill(true);
            File.Delete(Path.Combine(TestData.Root, "elements-hub-settings.json"));
        }
    }

    /// <summary>The hub built beside the tests, in the same configuration.</summary>
    private static string HubAssembly()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The output folder's parent is the configuration. For example, in bin/Debug/net10.0 the
        // parent is Debug, and the hub is looked up under that same configuration.
        var configuration = directory.Parent!.Name;
        // Walks up to the folder that holds the solution file, where the hub's project folder
        // lies.
        while (!File.Exists(Path.Combine(directory.FullName, "Enterprise.slnx")))
            directory = directory.Parent!;
        return Path.Combine(directory.FullName, "006_JalsavoElementsHub", "bin", configuration, "net10.0", "ElementsHub.dll");
    }
}
