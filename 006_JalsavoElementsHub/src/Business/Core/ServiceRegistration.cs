using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SyriTec;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.ElementsHub.Base.AppUpdate;
using Jalsavo.ElementsHub.Business.Core.Hotkeys;
using Jalsavo.ElementsHub.Business.Devices;
using Jalsavo.ElementsHub.Business.Licensing;
using Jalsavo.ElementsHub.Business.MeasurementRuns;
using Jalsavo.SeltaVex.Resources;
using Jalsavo.SeltaVex.Services.Localization;
using Jalsavo.SeltaVex.Services.Network;
using Jalsavo.SeltaVex.Services.Processes;
using Jalsavo.SeltaVex.Services.SystemCheck;
using Jalsavo.SeltaVex.Services.Version;
using Jalsavo.Sdk.Devices.Business.Licensing;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCalibration;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCommands;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;
using Jalsavo.Sdk.Devices.Business.Services.DevicesImageStreaming;
using Jalsavo.Sdk.Devices.Business.Services.DevicesMeasurementStreaming;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan;
using Jalsavo.Sdk.Devices.Business.Services.Lifecycle;

namespace Jalsavo.ElementsHub.Business.Core;

/// <summary>
/// Static class responsible for configuring and registering services into the dependency injection container.
/// Provides centralized service registration for the application.
/// </summary>
public static class ServiceRegistration
{
    /// <summary>
    /// Registers all application services into the dependency injection container.
    /// Configures service lifetimes and hosted services.
    /// </summary>
    /// <param name="services">The service collection to register services into.</param>
    /// <param name="configuration">The application configuration.</param>
    public static void RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        // Register base services required across all applications
        services.AddSingleton<IVersionService, VersionService>();
        // The update service is created before AppService because AppService takes it as a
        // constructor dependency and starts an update check in Initialize.
        services.AddSingleton<IAppUpdateService, AppUpdateService>();
        // AppService must stay a singleton, because Initialize and Shutdown are each run once for
        // the whole process.
        services.AddSingleton<IAppService, AppService>();
        // Built at registration time from the base resource table, so every caller shares one
        // instance.
        services.AddSingleton<ILocalizationService>(new ResourceManagerLocalizationService(RilNetBaseText.ResourceManager));
        services.AddSingleton<ISystemCheckService, SystemCheckService>();
        // Singleton, so AppService's shutdown sees every process recorded since start.
        services.AddSingleton<IProcessesService, ProcessesService>();
        // Registered as a singleton like the other base services, so the whole hub shares one
        // free-port service.
        services.AddSingleton<IFreePortService, FreePortService>();

        // Devices services
        services.AddSingleton<IDevicesConfigurationService, DevicesConfigurationService>();
        // Lifecycle, scan and device services are singletons, so the names registered in
        // RegisterDeviceClasses stay visible for the hub's lifetime.
        services.AddSingleton<ILifecycleService, LifecycleService>();
        services.AddSingleton<IDevicesService, DevicesService>();
        // The same instance receives the ID connection defaults in RegisterDeviceClasses and
        // serves them at connect time.
        services.AddSingleton<IDeviceConnectionParameters, DeviceConnectionParameters>();
        services.AddSingleton<IDeviceConfigurations, DeviceConfigurations>();
        services.AddSingleton<IDeviceTares, DeviceTares>();
        services.AddSingleton<IIdsCameraService, IdsCameraService>();
        services.AddSingleton<IDevicesScanService, DevicesScanService>();
        services.AddSingleton<IDevicesCommandsService, DevicesCommandsService>();
        services.AddSingleton<IDevicesImageStreamingService, DevicesImageStreamingService>();
        // Registered as a singleton with the other device services, so the hub shares one
        // measurement streaming service.
        services.AddSingleton<IDevicesMeasurementStreamingService, DevicesMeasurementStreamingService>();
        // Registered once as a singleton and then as a hosted service through the provider, so the
        // host starts the same instance callers resolve.
        services.AddSingleton<MeasurementEventLog>();
        // Resolving the singleton here prevents AddHostedService from creating a second, separate
        // instance.
        services.AddHostedService(provider => provider.GetRequiredService<MeasurementEventLog>());

        // Device calibration service
        services.AddSingleton<IDevicesCalibrationService, DevicesCalibrationService>();        

        // Licensing functionality
        services.AddSingleton<LicenceSourceRegistry>();

        // Build the licence service on top of the licence source registry
        services.AddSingleton<ILicenceService>(provider => new LicenceService(provider.GetRequiredService<LicenceSourceRegistry>()));

        // Licence guard for the microscope image acquisition paths
        services.AddSingleton<IMicroscopeImageLicenceGuard, MicroscopeImageLicenceGuard>();

        // Measurement-run business layer
        services.AddSingleton<IDeviceMeasurementGate, DeviceMeasurementGate>();
        // The measurement-run services are singletons, so they share state with the hosted service
        // below that resumes runs.
        services.AddSingleton<IMeasurementRequestResolver, MeasurementRequestResolver>();
        services.AddSingleton<IMeasurementRunRecovery, MeasurementRunRecovery>();
        services.AddSingleton<IMeasurementRunService, MeasurementRunService>();
        // Hosted services start once the host has started, after the singletons they depend on can
        // be resolved.
        services.AddHostedService<MeasurementRunsResumeHostedService>();

        // Hotkey service
        services.AddSingleton<IHotkeyService, HotkeyService>();

        // RAE file importer
        services.AddSingleton<RaeFileImporter>();

        // Register hosted services that are automatically started once the host has started
        // System check hotkey
        services.AddHostedService<SystemCheckHotkeyRegistrarHostedService>();

        // Update check hotkey
        services.AddHostedService<UpdateHotkeyRegistrarHostedService>();

        // Console hotkey service
        services.AddHostedService<ConsoleHotkeysHostedService>();


        // The hub's runtime folder lives in the local application data folder
        services.AddSingleton(new ElementsHub.Runtime.HubRuntimeDirectory(Path.Combine(AppService.LocalAppData, "Runtime")));

        // Exit requests, for example from the local API's exit endpoint, go through the host
        // application lifetime so the hosted services shut down properly.
        services.AddSingleton<Runtime.IHubExitService, Runtime.HubExitService>();

        // Publish a runtime heartbeat while the hub runs
        services.AddHostedService<Runtime.HubRuntimePublisherHostedService>();
    }
}
