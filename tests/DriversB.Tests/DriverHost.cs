/*
 * Wires the configuration, lifecycle, devices and scan services over a temporary root for the
 * DriversB tests. Ship copies data files from the test output into the data folder, and
 * ScanAndConnect scans, waits for a device of the class and connects it. Flatten and Value search
 * a measurement tree by component name. Dispose removes the root.
 */
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Lifecycle;

namespace DriversB.Tests;

/// <summary>
/// The SDK services as the hub wires them, over a temporary data folder.
/// </summary>
public sealed class DriverHost : IDisposable
{
    public DriverHost()
    {
        // Root has already been set by its property initializer. The data folder is created here
        // because the File.Copy in Ship needs the target folder to exist, and File.Copy throws if
        // the file is already there, so each file can be shipped once per host.
        Directory.CreateDirectory(DataDirectory);
        var configuration = new DevicesConfigurationService();
        configuration.Initialize(Root, DataDirectory, Path.Combine(Root, "logs"));
        var lifecycle = new LifecycleService(configuration);
        Devices = new DevicesService(lifecycle);
        Scans = new DevicesScanService(lifecycle, Devices);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("drivers-b").FullName;
    public string DataDirectory => Path.Combine(Root, "data");
    public DevicesService Devices { get; }
    public DevicesScanService Scans { get; }

    /// <summary>Copies a shipped mock data file into the devices data directory.</summary>
    public void Ship(string fileName) =>
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", fileName), Path.Combine(DataDirectory, fileName));

    /// <summary>Scans for the class, waits for the first device found and connects it.</summary>
    public async Task<(ConnectedDevice Device, AvailableDevice Available)> ScanAndConnect(string deviceClass, params DeviceOperationParameter[] parameters)
    {
        await Scans.StartScan(new StartScanRequest { DeviceClass = deviceClass });
        // Unlike Hub.ScanFor, this waits for a device of this exact class, for up to ten seconds.
        // On timeout it fails with a message naming the class.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        AvailableDevice? available;
        while ((available = Devices.GetAvailableDevices().FirstOrDefault(device => device.DeviceClass == deviceClass)) is null)
        {
            Assert.True(DateTime.UtcNow < deadline, $"No {deviceClass} device was found.");
            await Task.Delay(50);
        }

        var device = await Devices.ConnectDevice(available.Identifier, parameters);
        Assert.NotNull(device);
        return (device, available);
    }

    /// <summary>
    /// Walks the tree in pre-order: first the component itself, then each child's subtree in turn.
    /// A null Components list counts as no children.
    /// </summary>
    public static IEnumerable<MeasurementComponent> Flatten(MeasurementComponent component) =>
        new[] { component }.Concat((component.Components ?? []).SelectMany(Flatten));

    /// <summary>
    /// Takes the first match anywhere in the tree and returns null if its data is not a
    /// SingleMeasurementData. First throws if no component has the name.
    /// </summary>
    public static object? Value(MeasurementComponent component, string name) =>
        (Flatten(component).First(child => child.Name == name).Data as SingleMeasurementData)?.Value;

    public void Dispose()
    {
        // An IOException while deleting is swallowed, so the folder is left behind rather than
        // failing the test.
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
