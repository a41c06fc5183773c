using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CorUI;
using CorUI.Services.Localization;
#if WINDOWS
using CorUI.Wpf;
#endif
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
#if WINDOWS
using Microsoft.Web.WebView2.Core;
#endif
using Zalralix.Analysis;
using Zalralix.Host.Localization;
using Zalralix.Host.Services;
using Zalralix.Mcp;
using Zalralix.NativeCore;
using Zalralix.NativeCore.Analysis;
using Zalralix.NativeCore.Services;
using Zalralix.NativeCore.Services.Analysis;
using Zalralix.NativeCore.Services.Marketplace;
using Zalralix.NativeCore.Services.Training;
using Zalralix.Services;
using Zalralix.Services.Analysis;
using Zalralix.Services.CodeTrust;
using Zalralix.Services.ImageLab;
using Zalralix.Services.InlineMonitor;
using Zalralix.Services.Jobs;
using Zalralix.Services.Legal;
using Zalralix.Services.Marketplace;
using Zalralix.Services.Open;
using Zalralix.Services.Provenance;
using Jalsavo.ElementsHub.Client;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Logger.Extensions;
using Jalsavo.SeltaVex.Resources;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.Vault.PdfReporting.Rendering;
using TestApp.Host;
using Velopack;
using ILocalizationService = Jalsavo.SeltaVex.Services.Localization.ILocalizationService;

namespace Zalralix.Host;

/// <summary>
/// The native CorUI application for Zalralix.
/// </summary>
public class ZalralixHostApp : ICorUIApplication
{
    private readonly System.IServiceProvider _serviceProvider;

    public ZalralixHostApp(System.IServiceProvider serviceProvider, IMeasurementService measurementService)
    {
        _serviceProvider = serviceProvider;
        // Fire-and-forget: the constructor returns at once and start-up does not wait on this
        // work. Failures are only logged, so a failed language or measurement initialisation
        // leaves the app running.
        _ = Task.Run(async () =>
        {
            try
            {
                await ApplyLanguageSettings(serviceProvider);
                await measurementService.Initialize();
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Host startup initialization failed");
            }
        });
        // Runs separately from the task above, so a slow step load does not hold back measurement
        // initialisation.
        _ = Task.Run(async () =>
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                await serviceProvider.GetRequiredService<ImageLabStepRegistry>().EnsureProjectStepsLoaded();
                RLog.Info("Image Lab step projects loaded at startup in {Milliseconds} ms", (long)stopwatch.Elapsed.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Loading the Image Lab step projects at startup failed");
            }
            // Has its own try block, so the porter check still runs when loading the step projects
            // fails.
            try
            {
                await serviceProvider.GetRequiredService<CodeTrustService>().CheckPorters();
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Checking the porter folders at startup failed");
            }
        });
    }

    public static void RegisterServices(IHostApplicationBuilder builder)
    {
        // Runs first so the registrations below can already log.
        InitializeLogging();
        // Keeps only the part before any '+' build metadata, so "1.2.3+abc" shows as "1.2.3" in
        // the window title.
        var appVersion = AppHelpers.GetCurrentVersion(Assembly.GetExecutingAssembly()).Split('+').First();
        var versionTitle = "Zalralix " + appVersion;
        ZalralixWindow.AppName = "Zalralix";
        ZalralixWindow.DefaultTitle = versionTitle;
        // Removes the default providers, so host logging goes only through RLog, which
        // InitializeLogging has already set up.
        builder.Logging.ClearProviders().AddRLog();

        builder.Services.AddCorUINative<ZalralixHostApp>(new BlazorWebViewOptions
        {
            RootComponent = typeof(App),
        });

        // Passes null unless the config path was overridden, so the default location is used
        // otherwise.
        ZalralixServiceBuilder.AddZalralix(builder.Services, Constants.IsApplicationConfigPathOverridden ? Constants.ApplicationConfigPath : null);

        builder.Services.AddSingleton<ICrashReportingSettings, CrashReportingSettingsStore>();
        builder.Services.AddSingleton<CrashReportService>();
        builder.Services.AddSingleton<CrashHandler>();
        builder.Services.AddSingleton<IUpdateService, UpdateService>();
        builder.Services.AddSingleton(new WindowOverlay(typeof(Components.UpdateLock)));
        builder.Services.AddSingleton<IFileAssociationSettings, WindowsFileAssociationSettings>();
        builder.Services.AddSingleton<INetworkShareProvider, WindowsNetworkShareProvider>();
        // Unlike the title, the full version string is passed here, metadata included.
#if WINDOWS
        builder.Services.AddSingleton(new WebView2HostingOptions { UserDataRoot = Constants.ApplicationConfigPath, AppVersion = AppHelpers.GetCurrentVersion(Assembly.GetExecutingAssembly()) });
        builder.Services.AddSingleton<IHtmlToPdfEngine, WebView2PdfEngine>();
#endif
        builder.Services.AddSingleton<IElementsHubService, ElementsHubService>();
        builder.Services.AddSingleton<Zalralix.Services.IHubHarvestService>(services => new HubHarvestService(() => services.GetRequiredService<IElementsHubService>().HubUrl, new System.Net.Http.HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan }));
        builder.Services.AddSingleton<Zalralix.Services.IHubRunService>(services => new HubRunService(services.GetRequiredService<IElementsHubService>()));
        builder.Services.AddSingleton<Zalralix.Services.InlineMonitor.IInlineMonitorStore, Zalralix.NativeCore.Services.InlineMonitorStore>();
        builder.Services.AddSingleton<InlineRunRegistry>();
        builder.Services.AddSingleton<InlineRunRecorder>();
        builder.Services.AddSingleton<HubDeviceActivity>();
        builder.Services.AddSingleton<CodeTrustService>();
        builder.Services.AddSingleton<HarvestImporter>();
        builder.Services.AddSingleton(_ => new Zalralix.Services.About.ProductInfoService());
        builder.Services.AddZalralixMcp(Constants.ApplicationConfigPath);
        builder.Services.AddSingleton<ICulturePersistence, CultureSettingsStore>();
        builder.Services.AddSingleton<SplashService>();

        // Strings are looked up in the app's Global resources first and then in the RilNetBase
        // resource manager.
        builder.Services.AddSingleton<ILocalizationService>(sp => new CompositeLocalizationService(
            new StringLocalizerLocalizationService(sp.GetRequiredService<IStringLocalizer<Global>>()),
            new ResourceManagerLocalizationService(RilNetBaseText.ResourceManager)));

        builder.Services.AddSingleton<IDbProvider, DbProvider>();
        builder.Services.AddSingleton<IFormulaService, FormulaService>();
        builder.Services.AddSingleton<IFormulaContextService, FormulaContextService>();
        builder.Services.AddSingleton<ModelInferenceService>();
        builder.Services.AddSingleton<IPredictionService, PredictionService>();
        builder.Services.AddSingleton<ITrainingService, TrainingService>();
        builder.Services.AddSingleton<IImageNetworkLibrary>(new ImageNetworkLibrary(Constants.ApplicationConfigPath));
        builder.Services.AddSingleton<IImageRecipeService, ImageRecipeService>();
        builder.Services.AddSingleton<ICalibrationProfileService, CalibrationProfileService>();
        builder.Services.AddSingleton<IReferenceSetService, ReferenceSetService>();
        builder.Services.AddSingleton<IImageRecipeAnalysisService, ImageRecipeAnalysisService>();

        // Every extension is registered against the same interface, so consumers that take all
        // IAnalysisExtension instances get these five in this order.
        builder.Services.AddSingleton<IAnalysisExtension, ArealRoughnessExtension>();
        builder.Services.AddSingleton<IAnalysisExtension, ProfileRoughnessExtension>();
        builder.Services.AddSingleton<IAnalysisExtension, ColorimetryExtension>();
        builder.Services.AddSingleton<IAnalysisExtension, ColourDifferenceExtension>();
        builder.Services.AddSingleton<IAnalysisExtension, QuantityExtension>();
        builder.Services.AddSingleton<IExtensionService, ExtensionService>();
        builder.Services.AddSingleton<IExtensionRegistry, ExtensionRegistry>();
        builder.Services.AddSingleton<IExtensionTableService, ExtensionTableService>();

        // MeasurementService stays singleton and the enriching decorators wrap that same instance,
        // so everything resolves the one decorated root.
        builder.Services.AddSingleton<MeasurementService>();
        // The order of wrapping sets the order of work: the licence wrapper is outermost and sees
        // each call first, then formula, image-recipe and extension enrichment, with prediction
        // enrichment innermost, next to the plain MeasurementService. Changing the nesting changes
        // which enrichment can see the results of another.
        builder.Services.AddSingleton<IMeasurementService>(provider => new LicensedMeasurementService(
            new FormulaEnrichingMeasurementService(
                new ImageRecipeEnrichingMeasurementService(
                    new ExtensionEnrichingMeasurementService(
                        new PredictionEnrichingMeasurementService(
                            provider.GetRequiredService<MeasurementService>(),
                            provider.GetRequiredService<IPredictionService>()),
                        provider.GetRequiredService<IExtensionRegistry>(),
                        provider.GetRequiredService<IExtensionService>(),
                        ActiveReferenceResolver(provider.GetRequiredService<IDbProvider>())),
                    provider.GetRequiredService<IDbProvider>()),
                provider.GetRequiredService<IFormulaService>(),
                provider.GetRequiredService<IFormulaContextService>()),
            provider.GetRequiredService<IZalralixLicence>()));
        builder.Services.AddSingleton<IComparisonService, ComparisonService>();
        builder.Services.AddSingleton<ITopographyExportService, TopographyExportService>();
        builder.Services.AddSingleton<IPartService, PartService>();
        builder.Services.AddSingleton<IJobService, JobService>();
        builder.Services.AddSingleton<IRecycleBinService, RecycleBinService>();
        builder.Services.AddSingleton<IRaaExportService, RaaExportService>();
        builder.Services.AddSingleton<IJobImageAnalysisService, JobImageAnalysisService>();
        builder.Services.AddSingleton<ICategoryService, CategoryService>();
        builder.Services.AddSingleton<IStorageAnalysisService, StorageAnalysisService>();
        builder.Services.AddSingleton<IDatabaseSwitchService, DatabaseSwitchService>();
#if WINDOWS
        builder.Services.AddSingleton<IVaultPasswordPrompt, WpfVaultPasswordPrompt>();
#endif
        builder.Services.AddSingleton<ISchemaStoreClient, SchemaStoreClient>();
        builder.Services.AddSingleton<ISchemaService, SchemaService>();
        builder.Services.AddSingleton<ISchemaImportInteraction, DialogSchemaImportInteraction>();
        builder.Services.AddSingleton<ITableConfigurationService, TableConfigurationService>();

        builder.Services.AddSingleton<ISpectralRoiTemplateService, SpectralRoiTemplateService>();
        builder.Services.AddSingleton<ILightSourceLibrary, LightSourceLibrary>();
        builder.Services.AddSingleton<IZalralixEventReceiverService, DummyZalralixEventReceiverService>();
        builder.Services.AddSingleton<ILicenceManagerService, LicenceManagerService>();
        builder.Services.AddSingleton<AccountDirectory>();
        builder.Services.AddSingleton<IUserAccountService, UserAccountService>();
        builder.Services.AddSingleton<IProvenanceSource, AccountProvenanceSource>();
        builder.Services.AddSingleton<IFirstStartService, FirstStartStore>();
        builder.Services.AddSingleton<ITermsAcceptance, TermsAcceptanceStore>();
        builder.Services.AddSingleton<SessionCoordinator>();
        // Forwards the interface to the concrete singleton, so both registrations give one shared
        // SessionCoordinator and StartWindow sees the same instance.
        builder.Services.AddSingleton<ISessionCoordinator>(provider => provider.GetRequiredService<SessionCoordinator>());
        builder.Services.AddSingleton<IMarketplaceService, MarketplaceService>();
    }
    
    /// <summary>
    /// Each read of this property asks the coordinator to create a start window.
    /// </summary>
    public CorWindow StartWindow => _serviceProvider.GetRequiredService<SessionCoordinator>().CreateStartWindow();

    /// <summary>
    /// Attaches the handler and returns it, so the caller keeps the one resolved singleton.
    /// </summary>
    public static CrashHandler AttachCrashHandling(System.IServiceProvider services)
    {
        var crashHandler = services.GetRequiredService<CrashHandler>();
        crashHandler.Attach();
        return crashHandler;
    }

    /// <summary>
    /// RText uses whatever ILocalizationService the container holds, so this must run after the
    /// provider is built.
    /// </summary>
    public static void ConfigureLocalization(System.IServiceProvider services)
    {
        RText.Configure(services.GetRequiredService<ILocalizationService>());
    }

    public static void StartBackgroundServices(System.IServiceProvider services)
    {
        var userAccountService = services.GetRequiredService<IUserAccountService>();
        // Resolving the singleton here creates it at start-up instead of on first use elsewhere.
        _ = userAccountService;
        services.GetRequiredService<SessionCoordinator>().StartExternalAccessWhenSignedIn();

        // Placeholder metrics are repaired once at start-up and again whenever a different vault is opened.
        var measurements = services.GetRequiredService<MeasurementService>();
        // The first repair runs in the background at start-up.
        _ = Task.Run(measurements.RepairPlaceholderMetrics);
        // Every DatabaseChanged event queues another background repair on the same
        // MeasurementService instance. The handler is never detached, so it lasts as long as the
        // provider does.
        services.GetRequiredService<IDbProvider>().DatabaseChanged += (_, _) => _ = Task.Run(measurements.RepairPlaceholderMetrics);
    }

    /// <summary>
    /// Builds the callback the extension enrichment uses to find a bundle's active reference
    /// tolerances. Each active tolerance becomes one TableReference holding the config name, its
    /// measurement id and a plain value per key.
    /// </summary>
    private static Func<Jalsavo.DataVault.Entities.Business.CompactMeasurement.MeasurementBundle, Task<IReadOnlyList<TableReference>>> ActiveReferenceResolver(IDbProvider dbProvider)
    {
        return async bundle =>
        {
            var references = new List<TableReference>();
            var vaultId = dbProvider.VaultId;
            // With no vault open there is nothing to look up, so the result is an empty list
            // rather than an error.
            if (vaultId == null)
            {
                return references;
            }

            // Read the source bundle from the db.
            var stored = bundle.Identifier == null ? null : await dbProvider.MeasurementsDb.GetMeasurementBundle(vaultId, bundle.Identifier);
            foreach (var active in (stored ?? bundle).ReferenceTolerances.Where(stored => stored.IsActive))
            {
                var config = await dbProvider.ComparisonDb.GetReferenceConfig(vaultId, active.ToleranceId);
                // A tolerance whose reference config is gone is skipped, so one missing config
                // does not drop the others.
                if (config == null)
                {
                    continue;
                }

                references.Add(new TableReference(
                    config.Name,
                    config.MeasurementId,
                    config.Values.ToDictionary(entry => entry.Key, entry => entry.Value.Value)));
            }

            return references;
        };
    }

    private static void InitializeLogging()
    {
        var logPath = Path.Combine(Constants.ApplicationConfigPath, "Logs");
        // Console output is used only while a debugger is attached. File logs always go under the
        // config path's Logs folder.
        RLog.Initialize(new RLogOptions
        {
            UseConsole = Debugger.IsAttached,
            UseFile = true,
            LogPath = logPath,
            LogFilename = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-zalralix.log",
        });

        RLog.Info("Version: {Version}", AppHelpers.GetCurrentVersion(Assembly.GetExecutingAssembly()));
        // The session id is logged next to the version so log files can be matched to a single
        // run.
        RLog.Info("Session ID: {SessionId}", AppHelpers.SessionId);
    }

    private static async Task ApplyLanguageSettings(System.IServiceProvider serviceProvider)
    {
    }

}
