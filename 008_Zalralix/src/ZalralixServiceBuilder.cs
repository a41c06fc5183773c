using System.Runtime.CompilerServices;
using CorUI.Services;
using CorUI.Services.Window;
using Jalsavo.Vault.PdfReporting.Rendering;
using Jalsavo.Vault.PdfReporting.Templates;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Zalralix.Services;
using Zalralix.Services.Ai;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Zalralix.Services.Marketplace;
using Zalralix.Services.Jobs;
using Zalralix.Services.Open;
using Zalralix.Services.Porters;
using Zalralix.Services.PdfExport;
using Zalralix.Services.TabularExport;
using Jalsavo.Vault.TabularExport;
using Zalralix.Services.Intents;
using System;
using System.IO;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;
using Zalralix.Services.Legal;

namespace Zalralix;

/// <summary>
/// Extension methods for registering the Zalralix services.
/// </summary>
public static class ZalralixServiceBuilder
{
    /// <summary>
    /// Adds all Zalralix services with localization support.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <param name="applicationConfigPath">Optional custom path for application configuration files.
    /// If null or empty, defaults to LocalApplicationData/Jalsavo Instruments Ltd/Jalsavo Zalralix.</param>
    public static void AddZalralix(this IServiceCollection services, string? applicationConfigPath = null)
    {
        // Resource lookups resolve under the "Resources" folder, so localizers such as
        // IStringLocalizer<Global> find their .resx files there; changing this path breaks every
        // localized string.
        services.AddLocalization(options =>
        {
            options.ResourcesPath = "Resources";
        });

        // Internal services
        services.AddSingleton<IUnzipperService, UnzipperService>();
        services.AddSingleton<ZalralixBridgeService>();
        services.AddSingleton<IUpdateService, NoOpUpdateService>();
        services.AddSingleton<ICrashReportingSettings, NoOpCrashReportingSettings>();
        services.AddSingleton<Zalralix.Services.Provenance.IProvenanceSource, Zalralix.Services.Provenance.NoOpProvenanceSource>();
        services.AddSingleton<IElementsHubService, NoOpElementsHubService>();
        services.AddSingleton<IMcpServerController, NoOpMcpServerController>();

        // Table configuration service - in memory, for sharing shelf configurations between windows
        services.AddSingleton<ITableConfigurationService, InMemoryTableConfigurationService>();

        // Theme service - scoped so InteractiveServer circuit shares one instance across windows
        services.AddScoped<IThemeService, ThemeService>();

        // UI preferences service - scoped so InteractiveServer circuit shares one instance
        services.AddScoped<IUiPreferencesService, UiPreferencesService>();

        // Licence management service - singleton for cross-window licence state
        services.AddSingleton<ILicenceManagerService, NoOpLicenceManagerService>();

        // User account service - singleton for shared user account state
        services.AddSingleton<IUserAccountService, NoOpUserAccountService>();

        // Session coordinator - singleton owning the login/licence/expiry session lifecycle
        services.AddSingleton<ISessionCoordinator, NoOpSessionCoordinator>();

        // First start service - singleton, coordinates pre-login Ready Check and terms acceptance
        services.AddSingleton<IFirstStartService, NoOpFirstStartService>();

        // Terms acceptance service - singleton, tracks per-document acceptance state
        services.AddSingleton<ITermsAcceptance, NoOpTermsAcceptance>();

        // Marketplace service - singleton
        services.AddSingleton<IMarketplaceService, NoOpMarketplaceService>();

        // Formula service - singleton
        services.AddSingleton<IFormulaService, NoOpFormulaService>();

        // Formula context service - singleton, shared formula evaluation context across windows
        services.AddSingleton<IFormulaContextService, NoOpFormulaContextService>();

        // Schema service - singleton
        services.AddSingleton<ISchemaService, NoOpSchemaService>();
        services.AddSingleton<ISchemaImportInteraction, NoOpSchemaImportInteraction>();

        // Prediction service - singleton
        services.AddSingleton<IPredictionService, NoOpPredictionService>();

        // Topography + training services - singleton
        services.AddSingleton<ITopographyAnalysisService, NoOpTopographyAnalysisService>();
        services.AddSingleton<ITopographyExportService, NoOpTopographyExportService>();
        services.AddSingleton<ITrainingService, NoOpTrainingService>();
        services.AddSingleton<ICategoryService, NoOpCategoryService>();
        services.AddSingleton<IStorageAnalysisService, NoOpStorageAnalysisService>();
        services.AddSingleton<IRecycleBinService, NoOpRecycleBinService>();

        // Database switch service — OSS ships a no-op; PRO swaps in the real implementation.
        services.AddSingleton<IDatabaseSwitchService, NoOpDatabaseSwitchService>();

        // Vault password prompt — OSS no-op.
        services.AddSingleton<IVaultPasswordPrompt, NoOpVaultPasswordPrompt>();

        // DataTable service - scoped so InteractiveServer circuit shares one instance across windows
        services.AddScoped<IDataTableService, DataTableService>();

        // Graph service - scoped so InteractiveServer circuit shares one instance across windows
        services.AddScoped<IGraphService, GraphService>();

        // Media URL service - scoped so InteractiveServer circuit shares one instance across windows.
        services.AddScoped<IMediaUrlService, MediaUrlService>();

        // ImageLab - singletons.
        services.AddSingleton<ImageLabStepRegistry>();
        services.AddSingleton<ImageLabPipelineRunner>();
        services.AddSingleton<ImageLabSessions>();
        services.AddSingleton<ImageRecipePreprocessor>();

        // Imaging — OSS NoOp.
        services.AddSingleton<IImageRecipeService, NoOpImageRecipeService>();
        // Calibration profile service -- no-op in OSS.
        services.AddSingleton<ICalibrationProfileService, NoOpCalibrationProfileService>();
        // Reference set service -- no-op in OSS.
        services.AddSingleton<IReferenceSetService, NoOpReferenceSetService>();
        // Image-recipe analysis service -- no-op in OSS.
        services.AddSingleton<IImageRecipeAnalysisService, NoOpImageRecipeAnalysisService>();

        // Part service - singleton, no-op in OSS.
        services.AddSingleton<IPartService, NoOpPartService>();

        // Job service - singleton, NoOp in OSS.
        services.AddSingleton<IJobService, NoOpJobService>();

        // Per-job image-analysis service. No-op in OSS.
        services.AddSingleton<Zalralix.Services.Jobs.IJobImageAnalysisService, Zalralix.Services.Jobs.NoOpJobImageAnalysisService>();

        // Step project store - rooted at the configuration base path.
        var configBasePath = !string.IsNullOrEmpty(applicationConfigPath)
            ? applicationConfigPath
            : System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Jalsavo Instruments Ltd",
                "Jalsavo Zalralix");
        // The store is built eagerly with the resolved base path, so this single instance exists
        // before the container is built and is shared by every window.
        services.AddSingleton<StepProjectStore>(new StepProjectStore(configBasePath));

        // Step package compiler.
        services.AddSingleton<StepPackageCompiler>();

        // Step project scanner.
        services.AddSingleton<StepProjectScanner>();

        // Step project service.
        services.AddSingleton<StepProjectService>();

        // Porter project service - rooted at the configuration base path, gated by licensing.
        services.AddSingleton<PorterProjectService>(sp =>
        {
            // Resolved inside the factory so the licence service is the same singleton that raises
            // LicencesChanged below.
            var licences = sp.GetRequiredService<ILicenceManagerService>();
            // The availability check is a delegate, so licensing is read each time it is called
            // rather than fixed at construction.
            var porters = new PorterProjectService(
                configBasePath,
                () => PorterLicensing.IsAvailable(licences));
            // Re-evaluate Porter projects when licences change.
            licences.LicencesChanged += (_, _) => porters.Refresh();
            // Created lazily on first request; the subscription is attached once because the
            // factory runs once per singleton.
            return porters;
        });

        // Step project scaffolder.
        services.AddSingleton<StepProjectScaffolder>();

        // Heightmap scale - rooted at the configuration base path.
        services.AddSingleton<IHeightmapScaleService>(new HeightmapScaleService(configBasePath));

        // Open-step filesystem surface. The network-share provider is a no-op in this build.
        // The places store lives in the config folder; window-drop routing is a scoped
        // router fed by a root registry.
        services.AddSingleton<INetworkShareProvider, NoNetworkShareProvider>();
        services.AddSingleton<FileSystemBrowser>();
        // Like the other stores rooted at configBasePath, this instance lives as long as the
        // container and shares the same folder choice.
        services.AddSingleton<OpenPlacesStore>(new OpenPlacesStore(configBasePath));
        services.AddSingleton<WindowDropRegistry>();
        // The router is scoped so each circuit gets its own instance, while drop roots live in the
        // singleton registry above.
        services.AddScoped<WindowDropRouter>();
        // Forwarding to the registered router keeps a single router per scope; registering
        // IWindowDropService with its own type would create a second, separate instance.
        services.AddScoped<IWindowDropService>(sp => sp.GetRequiredService<WindowDropRouter>());

        // View preferences - rooted at the configuration base path.
        services.AddSingleton<IViewPreferencesService>(new ViewPreferencesService(configBasePath));

        // PDF reporting: templates sit under the configuration base path in PdfTemplates/.
        services.AddSingleton(new PdfTemplateStore(System.IO.Path.Combine(configBasePath, "PdfTemplates")));
        // The renderer is shared; only the export service is scoped so it can use per-circuit
        // services.
        services.AddSingleton<PdfReportRenderer>();
        services.AddScoped<IPdfExportService, PdfExportService>();

        // Comma-delimited / Excel export. CsvTabularExporter / ExcelTabularExporter
        // come from the referenced Jalsavo.Vault.TabularExport package.
        services.AddSingleton<CsvTabularExporter>();
        services.AddSingleton<ExcelTabularExporter>();
        // The scoped export service can depend on the singleton exporters, but not the reverse,
        // since a singleton holding a scoped service would keep one circuit's instance.
        services.AddScoped<ITabularExportService, TabularExportService>();

        // Job export services.
        services.AddSingleton<JobExportBuilder>();
        services.AddSingleton<JobRecorder>();
        services.AddSingleton<JobTemplateTransfer>();
        // GetService lets the PDF engine be absent, in which case null is passed; the other three
        // dependencies are required and resolution throws if they are missing.
        services.AddSingleton<IJobExportService>(sp => new JobExportService(
            sp.GetRequiredService<JobExportBuilder>(),
            sp.GetRequiredService<PorterProjectService>(),
            sp.GetRequiredService<IStringLocalizer<Global>>(),
            sp.GetService<IHtmlToPdfEngine>()));

        // Synthetic data generator - singleton, used by its page and its intent.
        services.AddSingleton<Zalralix.Services.SyntheticData.SyntheticDataService>();

        // Intent services.
        services.AddZalralixIntents();

        // AI assistant infrastructure.
        services.AddZalralixAi(configBasePath);
    }
}
