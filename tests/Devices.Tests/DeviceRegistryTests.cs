/*
 * Builds the device services over a fresh temporary folder for each test and checks three registry
 * rules. A scan with no class runs every registered scanner. A class with no scanner, or with no
 * device type, is refused with an error code. Calibration results are stored per serial number in
 * a file under the data folder. xUnit makes a new instance for each test, so every test gets its
 * own folder, and Dispose deletes it.
 */
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCalibration;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Lifecycle;
using Jalsavo.Sdk.Devices.HunterLab.Business.Mock;
using Jalsavo.Sdk.Devices.Id.Business.Mock;

namespace Devices.Tests;

public sealed class DeviceRegistryTests : IDisposable
{
    /// <summary>
    /// The field initializer creates the folder before the constructor body runs, and the
    /// constructor passes it to Initialize as the root, with data and logs folders beneath it.
    /// </summary>
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("devices-tests").FullName;
    private readonly DevicesConfigurationService _configuration = new();
    private readonly DevicesService _devices;
    private readonly DevicesScanService _scans;

    public DeviceRegistryTests()
    {
        _configuration.Initialize(_dataDirectory, Path.Combine(_dataDirectory, "data"), Path.Combine(_dataDirectory, "logs"));
        var lifecycle = new LifecycleService(_configuration);
        _devices = new DevicesService(lifecycle);
        // The scan service gets the devices service, which is how devices its scanners find come
        // to be listed by _devices.GetAvailableDevices.
        _scans = new DevicesScanService(lifecycle, _devices);
    }

    public void Dispose() => Directory.Delete(_dataDirectory, recursive: true);

    [Fact]
    public async Task ScanWithoutClassRunsEveryRegisteredScanner()
    {
        // The ID inline mock reports its device while starting, the ColorFlex mock half a second later.
        _scans.RegisterDeviceScanner<IdInlineMockDeviceScanner>("id-inline-mock");
        _scans.RegisterDeviceScanner<MockColorFlexDeviceScanner>("colorflex-l2-mock");

        var scan = await _scans.StartScan(new StartScanRequest { DeviceClass = null });
        // Polls every 50 ms, at most 100 times (about five seconds), until both scanners have
        // reported. If one never appears, the loop simply ends and the assertion below fails.
        for (var waited = 0; waited < 100 && _devices.GetAvailableDevices().Count < 2; waited++)
            await Task.Delay(50);

        // Sorting the classes makes the check independent of which scanner reported first.
        Assert.Equal(["colorflex-l2-mock", "id-inline-mock"], _devices.GetAvailableDevices().Select(device => device.DeviceClass).Order());

        await _scans.StopScan(scan.Identifier);
        // Once a scan is stopped, GetScan no longer returns it.
        Assert.Null(_scans.GetScan(scan.Identifier));
    }

    [Fact]
    public async Task UnknownClassesAreRefused()
    {
        // No scanner is registered under this class, so StartScan throws before any scanning
        // starts.
        var scanError = await Assert.ThrowsAsync<DeviceConnectException>(
            () => _scans.StartScan(new StartScanRequest { DeviceClass = "no-such-class" }));
        Assert.Equal("E12", scanError.ErrorCode);

        // A device found by a scanner whose class has no device type cannot be connected.
        _scans.RegisterDeviceScanner<IdInlineMockDeviceScanner>("id-inline-mock");
        // No wait loop is needed here: this scanner reports while starting, so its device is
        // listed by the time StartScan returns.
        await _scans.StartScan(new StartScanRequest { DeviceClass = "id-inline-mock" });
        var available = Assert.Single(_devices.GetAvailableDevices());

        // RegisterDeviceClass was never called for this class, so connecting throws and the
        // connected list stays empty.
        var connectError = await Assert.ThrowsAsync<DeviceConnectException>(() => _devices.ConnectDevice(available.Identifier, []));
        Assert.Equal("E7", connectError.ErrorCode);
        Assert.Empty(_devices.GetConnectedDevices());
    }

    [Fact]
    public async Task CalibrationIsRecordedPerSerialNumber()
    {
        var calibrations = new DevicesCalibrationService(_configuration);
        // The device is built directly rather than found by a scan, so the calibration service
        // works here without the devices or scan services.
        var device = new MockColorFlexDevice(new LifecycleService(_configuration)) { DeviceClass = "colorflex-l2-mock", SerialNumber = "CF1" };

        await calibrations.ExecuteCalibration(device, "white");

        var status = await calibrations.GetCalibrationStatus("CF1", "colorflex-l2-mock");
        Assert.Equal(CalibrationStatus.CalibrationValid, status!.Calibrations["white"].Status);
        // The record is stored at data/<class>/<serial>_calibration.json, which here is
        // data/colorflex-l2-mock/CF1_calibration.json.
        Assert.True(File.Exists(Path.Combine(_dataDirectory, "data", "colorflex-l2-mock", "CF1_calibration.json")));

        // "purple" is not one of the device's calibration keys, so the service refuses it.
        var refused = await Assert.ThrowsAsync<DeviceCalibrationException>(() => calibrations.ExecuteCalibration(device, "purple"));
        Assert.Equal("E28", refused.ErrorCode);
    }
}
