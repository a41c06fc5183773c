using System.Runtime.CompilerServices;
using CorUI;
using CorUI.Services.Keychain;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zalralix.Host;
using Zalralix.NativeCore;
using Zalralix.Services;
using Zalralix.TestDoubles;

// The data root is one for the whole run, so the tests open its vault one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalralix.Tests;

/// <summary>
/// The services as App.OnStartup joins them (<see cref="ZalralixHostApp.RegisterServices"/>), over a temporary data
/// root set the way Program.Main sets it from ZALRALIX_DATA_PATH. The identity provider is pointed at a closed local
/// port, and the licence platform and marketplace are switched off, so nothing leaves this machine. The browser
/// services of CorUI and a keychain in memory stand where the Windows build adds the WPF ones. Unless a test asks for
/// the program's own licence, Zalralix answers as unlocked, and an unknown file's schema is taken as guessed.
/// </summary>
internal sealed class Host : IDisposable
{
    public static readonly string Root = Directory.CreateTempSubdirectory("zalralix-tests-").FullName;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("ZALRALIX_DATA_PATH", Root);
        Constants.ConfigureApplicationConfigPath(Environment.GetEnvironmentVariable("ZALRALIX_DATA_PATH")!);
        File.WriteAllText(Path.Combine(Root, "identity-settings.json"), """{ "Authority": "http://127.0.0.1:9" }""");
        Directory.CreateDirectory(Path.Combine(Root, "Settings"));
        File.WriteAllText(Path.Combine(Root, "Settings", "LicencePlatform.json"), """{ "baseUrl": "" }""");
        File.WriteAllText(Path.Combine(Root, "Settings", "Marketplace.json"), """{ "baseUrl": "" }""");
    }

    private readonly IHost _host;

    public Host(bool unlocked = true)
    {
        Folder = Directory.CreateTempSubdirectory("zalralix-test-").FullName;
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Services.AddCorUIWeb();
        builder.Services.AddSingleton<IKeychainService, MemoryKeychain>();
        builder.Services.AddSingleton<CorUI.Services.Window.IWindowService, NoWindows>();
        ZalralixHostApp.RegisterServices(builder);
        if (unlocked) builder.Services.AddSingleton<IZalralixLicence, UnlockedLicence>();
        builder.Services.AddSingleton<ISchemaImportInteraction, NoOpSchemaImportInteraction>();
        _host = builder.Build();
        // The vault opens as ZalralixHostApp opens it at start.
        Get<IMeasurementService>().Initialize().GetAwaiter().GetResult();
    }

    /// <summary>A folder of this test's own, for the files it writes.</summary>
    public string Folder { get; }

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public void Dispose()
    {
        _host.Dispose();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

}
