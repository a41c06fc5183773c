using System.Runtime.CompilerServices;
using Bunit;
using CorUI;
using CorUI.Services.Keychain;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Velopack;
using Xunit;
using Zalralix.Host;
using Zalralix.NativeCore;
using Zalralix.TestDoubles;

namespace ZalralixPages.Tests;

/// <summary>
/// A page rendered over the services as App.OnStartup joins them (ZalralixHostApp.RegisterServices), with the browser
/// services of CorUI and a keychain in memory where the Windows build adds the WPF ones (AddWpf). Each test has its
/// own data root, set the way Program.Main sets it from ZALRALIX_DATA_PATH before anything reads the configuration
/// path. The identity provider and the Elements Hub are pointed at a closed local port, and the licence platform and
/// marketplace are switched off, so nothing leaves this machine.
/// </summary>
public abstract class HostPages : BunitContext, IAsyncLifetime
{
    protected readonly string Root = Directory.CreateTempSubdirectory("zalralix-pages-").FullName;

    /// <summary>Velopack is started once, as Program.Main starts it before the application.</summary>
    [ModuleInitializer]
    internal static void StartVelopack() => VelopackApp.Build().Run();

    protected HostPages()
    {
        Environment.SetEnvironmentVariable("ZALRALIX_DATA_PATH", Root);
        Constants.ConfigureApplicationConfigPath(Environment.GetEnvironmentVariable("ZALRALIX_DATA_PATH")!);
        File.WriteAllText(Path.Combine(Root, "identity-settings.json"), """{ "Authority": "http://127.0.0.1:9" }""");
        File.WriteAllText(Path.Combine(Root, "elements-hub-settings.json"), """{ "HubUrl": "127.0.0.1:9" }""");
        Directory.CreateDirectory(Path.Combine(Root, "Settings"));
        File.WriteAllText(Path.Combine(Root, "Settings", "LicencePlatform.json"), """{ "baseUrl": "" }""");
        File.WriteAllText(Path.Combine(Root, "Settings", "Marketplace.json"), """{ "baseUrl": "" }""");

        JSInterop.Mode = JSRuntimeMode.Loose;
        // bUnit's stand-in HttpClient goes: the program registers none.
        Services.RemoveAll<HttpClient>();
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddCorUIWeb();
        builder.Services.AddSingleton<IKeychainService, MemoryKeychain>();
        ZalralixHostApp.RegisterServices(builder);
        foreach (var service in builder.Services)
            Services.Add(service);
    }

    // The web view storage only disposes asynchronously, so the container is disposed through DisposeAsync.
    protected override void Dispose(bool disposing)
    {
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    // The data root stays: the host's settings stores keep the path they first read.
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();
}
