using System.Collections.Concurrent;
using System.Reflection;
using Jalsavo.Sdk.Devices.Aesthetix.Business;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Mock;
using Jalsavo.Sdk.Devices.BlueHaze.Business;
using Jalsavo.Sdk.Devices.BlueHaze.Business.Mock;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan;
using Jalsavo.Sdk.Devices.Business.Services.Lifecycle;
using Jalsavo.Sdk.Devices.Glossmeters.Business;
using Jalsavo.Sdk.Devices.Glossmeters.Business.Mock;
using Jalsavo.Sdk.Devices.Id.Business;
using Jalsavo.Sdk.Devices.Id.Business.Mock;
using Jalsavo.Sdk.Devices.Microscopes.Business;
using Jalsavo.Sdk.Devices.Microscopes.Business.Mock;
using Jalsavo.Sdk.Devices.Spectrophotometers.Business;
using Jalsavo.Sdk.Devices.Spectrophotometers.Business.Mock;
using Jalsavo.Sdk.Devices.HunterLab.Business;
using Jalsavo.Sdk.Devices.HunterLab.Business.Mock;
using Jalsavo.Sdk.Devices.Tams.Business;
using Jalsavo.Sdk.Devices.Tams.Business.Mock;
using Jalsavo.Sdk.Devices.Tams.Business.Optimap;
using Jalsavo.ElementsHub.Base.AppUpdate;
using Jalsavo.ElementsHub.Business.Devices;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Processes;
using AutomaticInterface;

namespace Jalsavo.ElementsHub.Business.Core;

/// <summary>
/// Application service responsible for initialising and shutting down core application services.
/// Acts as the central coordinator for application lifecycle management including device configuration,
/// scanning, and cleanup operations. This service is instantiated as a singleton in the DI container.
/// </summary>
/// <param name="appUpdateService">The service responsible for checking for and applying application updates.</param>
/// <param name="lifecycleService">The service responsible for managing the device lifecycle operations.</param>
/// <param name="devicesConfigurationService">The service for managing devices configuration and paths.</param>
/// <param name="devicesScanService">The service responsible for device scanning and discovery operations.</param>
/// <param name="devicesService">The service responsible for device lifecycle management and class registration.</param>
/// <param name="processesService">The service responsible for tracking and managing child processes spawned by the application.</param>
/// <param name="deviceConnectionParameters">The service responsible for managing persisted per-device-class connection parameters.</param>
[GenerateAutomaticInterface]
public class AppService(
    IAppUpdateService appUpdateService,
    ILifecycleService lifecycleService,
    IDevicesConfigurationService devicesConfigurationService,
    IDevicesScanService devicesScanService,
    IDevicesService devicesService,
    IProcessesService processesService,
    IDeviceConnectionParameters deviceConnectionParameters)
    : IAppService
{
    /// <summary>
    /// The cached current assembly reference for performance optimization.
    /// </summary>
    private static readonly Assembly _currentAssembly = Assembly.GetExecutingAssembly();

    /// <summary>
    /// The company name from the current assembly's AssemblyCompanyAttribute.
    /// </summary>
    private static readonly string _companyName =
        (_currentAssembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).FirstOrDefault() as
            AssemblyCompanyAttribute)?.Company ?? "Jalsavo Instruments Ltd.";

    /// <summary>
    /// The product name from the current assembly's AssemblyProductAttribute.
    /// </summary>
    public static readonly string ProductName =
        (_currentAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false).FirstOrDefault() as
            AssemblyProductAttribute)?.Product ?? "Jalsavo Elements Hub";

    /// <summary>
    /// The local application data directory path, combining the special folder path with company and product names.
    /// Used for storing application-specific files, configurations, and logs.
    /// The directory name becomes &amp;quot;Jalsavo Elements Hub&amp;quot; for release and
    /// &amp;quot;{productName} - {environmentName}&amp;quot; for local and beta builds.
    /// </summary>
    public static readonly string LocalAppData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        _companyName.Replace(".", ""),
        $"{ProductName}{(Category == "release" ? string.Empty : $" - {EnvironmentName}")}");

    /// <summary>
    /// The category name, indicating the current release build type (e.g., release, beta, local, dev).
    /// Injected from the project's C# build constants via the csproj DefineConstants property.
    /// </summary>
    private static string Category => "rc";

    /// <summary>
    /// The environment name, indicating the current environment where the application is running
    /// (e.g., production, development, staging). This is derived from the category name by replacing
    /// &amp;quot;#&amp;quot; with an empty string and &amp;quot;category&amp;quot; with &amp;quot;devmachine&amp;quot;.
    /// </summary>
    public static string EnvironmentName => Category.Replace("#", "").Replace("category", "devmachine");

    /// <summary>
    /// The single, centrally configured product name for the running hub. Sourced from the
    /// application's <c>ProductName</c> assembly attribute (the same value used for the Start menu
    /// shortcut and the installed program name), so the UI never hard-codes the product name.
    /// Falls back to &amp;quot;Jalsavo Elements Hub&amp;quot; when no product attribute is present.
    /// </summary>
    public string AppProductName => ProductName;

    /// <summary>
    /// Initializes the core application services and performs startup operations.
    /// Configures device paths, registers device classes, and initiates device scanning.
    /// Called once during application startup via the Initializer hosted service.
    /// </summary>
    public void Initialize()
    {
        // Configure devices, this includes telling the SDK where to look for the configurations
        // that it distributes to the devices and where to store logs
        devicesConfigurationService.Initialize(AppDomain.CurrentDomain.BaseDirectory,
            Path.Combine(LocalAppData, "Devices", "Data"), Path.Combine(LocalAppData, "Devices", "Logs"));

        // Register device classes for appropriate devices and build device lists
        RegisterDeviceClasses();

        // Fire and forget async method to check for updates in the background
        AsyncHelper.RunAndForget(appUpdateService.CheckForUpdates());
    }

    /// <summary>
    /// Performs cleanup and shutdown operations including terminating active device processes,
    /// shutting down streaming services, and terminating child processes.
    /// This method is called when the application is shutting down.
    /// </summary>
    public async Task Shutdown()
    {
        // Kill all active devices and streaming processes
        await lifecycleService.ShutdownService();

        // Stop all the sub-processes that are still running
        var activeProcesses = processesService.GetActiveProcesses();

        // The polite exit, wait and kill steps below run only when sub-processes are still active
        // after the lifecycle shutdown; with none, Shutdown returns straight after it.
        if (activeProcesses.Count > 0)
        {
            // Logged as a warning because any process listed here outlived the lifecycle shutdown
            // that was meant to stop it.
            RLog.Warning("Running sub-processes: {count}", activeProcesses.Count);

            for (var i = 0; i < activeProcesses.Count; i++)
            {
                var activeProcess = activeProcesses[i];

                // Numbers the list from one for the log, so three processes print as 1, 2 and 3.
                RLog.Info($"{i + 1: 0}: {activeProcess.Filename}");
            }

            // We need to go through some steps to stop the sub-process, this is trying to be polite and
            // giving the sub-process a negotiated exit
            foreach (var activeProcess in activeProcesses)
            {
                // Every process is asked to exit before any waiting starts, so their exits overlap
                // and the wait below covers all of them at once.
                activeProcess.Exit();
            }

            // Wait a while for the processes to exit
            var waitCount = 0;
            // Five rounds of three seconds bound the polite wait at about fifteen seconds before
            // the processes are killed.
            const int maxWaitCount = 5;

            // The count is re-read from the processes service after each delay, so the loop ends
            // as soon as the last process has gone.
            while (activeProcesses.Count > 0 && waitCount < maxWaitCount)
            {
                // Incremented before the log line so the first round reads 1/5 rather than 0/5.
                waitCount++;

                RLog.Info($"Waiting ({waitCount}/{maxWaitCount}) for processes to exit (process count: {activeProcesses.Count})...");

                await Task.Delay(3000);

                // Allow time for processes to stop
                activeProcesses = processesService.GetActiveProcesses();

                // Returning here skips both the kill step and the final three-second delay once
                // every process has exited.
                if (activeProcesses.Count <= 0)
                {
                    // Nothing is left to kill, so shutdown finishes early without the final delay.
                    return;
                }
            }

            // Double check the active processes
            if (activeProcesses.Count <= 0)
            {
                // Reached when the wait loop ends with a count of zero without taking the early
                // return inside it.
                return;
            }

            // From here on the processes have had every polite round and are forced to stop.
            RLog.Warning("Still running sub-processes: {count}", activeProcesses.Count);

            // Now the sub-process can't say we didn't try to be polite last time
            foreach (var activeProcess in activeProcesses)
            {
                // Kill is only reached after the Exit request and up to five waiting rounds have
                // been given to each process still listed.
                activeProcess.Kill();
            }

            // Final delay for any remaining processes to clean up
            await Task.Delay(3000);
        }
    }

    /// <summary>
    /// Registers device classes and builds device scanner lists for different device types.
    /// Maps device class names to specific device and scanner implementations for instrument discovery.
    /// </summary>
    public void RegisterDeviceClasses()
    {
        // Register all of our device scanners and assign them a name. A name can be associated with multiple device scanners at a time
        // this allows for a range of devices to be associated under one name. 

        // Aesthetix device scanner
        devicesScanService.RegisterDeviceScanner<AesthetixDeviceScanner>("aesthetix");

        // Register the device class, Once we've scanned a device and found it we associate it with a specific device class, this is what we use
        // to obtain the correct SDK implementation to connect to the device.
        devicesService.RegisterDeviceClass<AesthetixDevice>("aesthetix");

        // Mock Aesthetix device scanner
        devicesScanService.RegisterDeviceScanner<AesthetixMockDeviceScanner>("aesthetix-mock");
        // Each mock uses its own name, so a simulated instrument is never confused with real
        // hardware of the same family.
        devicesService.RegisterDeviceClass<AesthetixMockDevice>("aesthetix-mock");

        // Aesthetix also applies to the AIDO device
        devicesScanService.RegisterDeviceScanner<AesthetixDeviceScanner>("aido");
        // The same scanner and device types serve both "aesthetix" and "aido"; a name can hold
        // several scanners, and a type can sit under several names.
        devicesService.RegisterDeviceClass<AesthetixDevice>("aido");

        // Mock AIDO device
        devicesScanService.RegisterDeviceScanner<AesthetixMockDeviceScanner>("aido-mock");
        // The aido mock reuses the Aesthetix mock types, in the same way as the real aido entry.
        devicesService.RegisterDeviceClass<AesthetixMockDevice>("aido-mock");

        // ID inline device, connected over GigE by default
        devicesScanService.RegisterDeviceScanner<IdDeviceScanner>("id-inline");
        // Both ID names use the same scanner and device types; only the default connection type
        // set below tells them apart.
        devicesService.RegisterDeviceClass<IdDevice>("id-inline");
        // The default is recorded per device class name, so "id-inline" starts on GigE unless its
        // persisted parameters say otherwise.
        deviceConnectionParameters.SetDefaults("id-inline",
            [new DeviceOperationParameter { Key = "connectionType", Value = "Gige" }]);

        // ID core device, connected over USB3 by default
        devicesScanService.RegisterDeviceScanner<IdDeviceScanner>("id-core");
        // The retired "id-mini" name resolves to "id-core" through DeviceClassAliases, so it picks
        // up these types and the USB3 default.
        devicesService.RegisterDeviceClass<IdDevice>("id-core");
        // "id-core" defaults to USB3, where "id-inline" defaults to GigE, although both use the
        // same device type.
        deviceConnectionParameters.SetDefaults("id-core",
            [new DeviceOperationParameter { Key = "connectionType", Value = "Usb3" }]);

        // Capabilities are keyed by class name and not by type, so each ID name is registered on
        // its own even though both share IdDevice.
        DeviceClassCapabilities.Register("id-inline", DeviceClassCapabilities.TareStatus,
            DeviceClassCapabilities.ConfigurationFile, DeviceClassCapabilities.LiveImage);
        // The same three capabilities as "id-inline", repeated because the registry does not group
        // classes that share a type.
        DeviceClassCapabilities.Register("id-core", DeviceClassCapabilities.TareStatus,
            DeviceClassCapabilities.ConfigurationFile, DeviceClassCapabilities.LiveImage);

        // Mock ID inline device
        devicesScanService.RegisterDeviceScanner<IdInlineMockDeviceScanner>("id-inline-mock");
        // No capabilities are registered for the ID mock, so Of returns an empty list for it.
        devicesService.RegisterDeviceClass<IdInlineMockDevice>("id-inline-mock");

        // Blue haze detector and its mock
        devicesScanService.RegisterDeviceScanner<BlueHazeDeviceScanner>("blue-haze-detector");
        // The haze detector mock is registered with the same capabilities as the real detector, so
        // the UI offers it the same live views.
        devicesService.RegisterDeviceClass<BlueHazeDevice>("blue-haze-detector");
        devicesScanService.RegisterDeviceScanner<BlueHazeMockDeviceScanner>("blue-haze-detector-mock");
        // Registered directly after the real detector so both names are in place before their
        // capabilities are added.
        devicesService.RegisterDeviceClass<BlueHazeMockDevice>("blue-haze-detector-mock");
        // Both live capabilities are registered for the real detector and, on the next statement,
        // for its mock.
        DeviceClassCapabilities.Register("blue-haze-detector", DeviceClassCapabilities.LiveImage,
            DeviceClassCapabilities.LiveReadout);
        // Repeated for the mock name, because capabilities are looked up by exact class name,
        // case-insensitively.
        DeviceClassCapabilities.Register("blue-haze-detector-mock", DeviceClassCapabilities.LiveImage,
            DeviceClassCapabilities.LiveReadout);

        // Glossmeters
        devicesScanService.RegisterDeviceScanner<GlossmeterDeviceScanner>("glossmeter");
        // A glossmeter starts and saves a measurement from the instrument side, so it carries
        // InstrumentTrigger.
        devicesService.RegisterDeviceClass<GlossmeterDevice>("glossmeter");
        // Only the real glossmeter is registered; the glossmeter mock is not, and reports no
        // capabilities.
        DeviceClassCapabilities.Register("glossmeter", DeviceClassCapabilities.InstrumentTrigger);
        // Registered after the capability line for the real class, and left without capabilities
        // of its own.
        devicesScanService.RegisterDeviceScanner<MockGlossmeterDeviceScanner>("glossmeter-mock");
        // The mock class uses its own name so simulated and real glossmeters stay apart.
        devicesService.RegisterDeviceClass<MockGlossmeterDevice>("glossmeter-mock");

        // UVC microscopes
        devicesScanService.RegisterDeviceScanner<MicroscopeDeviceScanner>("microscope-uvc");
        // No capabilities are registered for either UVC microscope name.
        devicesService.RegisterDeviceClass<MicroscopeDevice>("microscope-uvc");
        devicesScanService.RegisterDeviceScanner<MockMicroscopeDeviceScanner>("microscope-uvc-mock");
        // The mock microscope uses its own class name, apart from the real UVC microscope.
        devicesService.RegisterDeviceClass<MockMicroscopeDevice>("microscope-uvc-mock");

        // Spectrophotometers
        devicesScanService.RegisterDeviceScanner<SpectrophotometerDeviceScanner>("spectrophotometer");
        // The spectrophotometer starts measurements from the instrument side and is registered
        // with InstrumentTrigger.
        devicesService.RegisterDeviceClass<SpectrophotometerDevice>("spectrophotometer");
        // As with the glossmeter, the mock spectrophotometer registered below is given no
        // capabilities.
        DeviceClassCapabilities.Register("spectrophotometer", DeviceClassCapabilities.InstrumentTrigger);
        devicesScanService.RegisterDeviceScanner<MockSpectrophotometerDeviceScanner>("spectrophotometer-mock");
        // Registered without capabilities, so Of returns an empty list for it.
        devicesService.RegisterDeviceClass<MockSpectrophotometerDevice>("spectrophotometer-mock");

        // HunterLab ColorFlex L2
        devicesScanService.RegisterDeviceScanner<ColorFlexDeviceScanner>("colorflex-l2");
        // No capabilities are registered for the ColorFlex names.
        devicesService.RegisterDeviceClass<ColorFlexDevice>("colorflex-l2");
        devicesScanService.RegisterDeviceScanner<MockColorFlexDeviceScanner>("colorflex-l2-mock");
        // The ColorFlex mock gets its own class name, apart from the real instrument.
        devicesService.RegisterDeviceClass<MockColorFlexDevice>("colorflex-l2-mock");

        // TAMS and Optimap
        devicesScanService.RegisterDeviceScanner<TamsDeviceScanner>("tams");
        // TAMS visits are completed from the hub's measurement event stream, which is what Harvest
        // marks.
        devicesService.RegisterDeviceClass<TamsDevice>("tams");
        // Harvest is registered for both TAMS and Optimap.
        DeviceClassCapabilities.Register("tams", DeviceClassCapabilities.Harvest);
        // The TAMS mock replays tams-mock.rae from the devices data directory.
        devicesScanService.RegisterDeviceScanner<TamsMockDeviceScanner>("tams-mock");
        devicesService.RegisterDeviceClass<TamsMockDevice>("tams-mock");
        devicesScanService.RegisterDeviceScanner<OptimapDeviceScanner>("optimap");
        // Optimap uses its own scanner and device types but the same Harvest capability as TAMS.
        devicesService.RegisterDeviceClass<OptimapDevice>("optimap");
        // Registered separately because capabilities are keyed by class name.
        DeviceClassCapabilities.Register("optimap", DeviceClassCapabilities.Harvest);
    }
}
