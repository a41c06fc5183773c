/*
 * Wires the configuration, lifecycle, devices, scan and commands services together over a
 * temporary root folder for the DriversA tests. Each Hub owns its folder and deletes it on
 * Dispose. ScanFor is the shared entry point: it registers a scanner and a device type under one
 * class name, starts a scan and polls until a device appears.
 */
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCommands;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Lifecycle;

namespace DriversA.Tests;

/// <summary>
/// The device services as the hub wires them, over a temporary data directory.
/// </summary>
public sealed class Hub : IDisposable, IServiceProvider
{
    /// <summary>
    /// Created during field initialization, so the folder exists before the constructor body uses
    /// it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("drivers-a-tests").FullName;

    public Hub()
    {
        // Configuration is an auto-property with an initializer, so it already exists when this
        // body initializes it with the root, data and logs folders.
        Configuration.Initialize(_root, Path.Combine(_root, "data"), Path.Combine(_root, "logs"));
        var lifecycle = new LifecycleService(Configuration);
        Devices = new DevicesService(lifecycle);
        Scans = new DevicesScanService(lifecycle, Devices);
    }

    public DevicesConfigurationService Configuration { get; } = new();
    public DevicesService Devices { get; }
    public DevicesScanService Scans { get; }
    public DevicesCommandsService Commands { get; } = new();

    /// <summary>
    /// Resolves IDevicesConfigurationService to this hub's configuration and gives null for every
    /// other type.
    /// </summary>
    public object? GetService(Type serviceType) =>
        serviceType == typeof(IDevicesConfigurationService) ? Configuration : null;

    /// <summary>Registers the class the way the hub does, scans for it and waits for the first device found.</summary>
    public async Task<(ActiveDeviceScan Scan, AvailableDevice Device)> ScanFor<TScanner, TDevice>(string deviceClass)
        where TScanner : IDeviceScanner where TDevice : ConnectedDevice
    {
        // Both registrations use the same class name, so the device the scanner finds can later be
        // connected as TDevice.
        Scans.RegisterDeviceScanner<TScanner>(deviceClass);
        Devices.RegisterDeviceClass<TDevice>(deviceClass);
        var scan = await Scans.StartScan(new StartScanRequest { DeviceClass = deviceClass });
        // Waits while no device at all is listed, for up to 100 polls of 50 ms.
        for (var waited = 0; waited < 100 && Devices.GetAvailableDevices().Count == 0; waited++)
            await Task.Delay(50);
        // First throws if no device of this class is listed by then, which fails the calling test.
        return (scan, Devices.GetAvailableDevices().First(device => device.DeviceClass == deviceClass));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
