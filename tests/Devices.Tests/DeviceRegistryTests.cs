using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCalibration;
using Jalsavo.Sdk.Devices.Business.Services.DevicesConfiguration;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Lifecycle;

namespace Devices.Tests;

public sealed class DeviceRegistryTests : IDisposable
{
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("devices-tests").FullName;
    private readonly DevicesConfigurationService _configuration = new();
    private readonly DevicesService _devices;
    private readonly DevicesScanService _scans;

    public DeviceRegistryTests()
    {
        _configuration.Initialize(_dataDirectory, Path.Combine(_dataDirectory, "data"), Path.Combine(_dataDirectory, "logs"));
        var lifecycle = new LifecycleService(_configuration);
        _devices = new DevicesService(lifecycle);
        _scans = new DevicesScanService(lifecycle, _devices);
    }

    public void Dispose() => Directory.Delete(_dataDirectory, recursive: true);

    [Fact]
    public async Task ScanByClassNameThenConnectBuildsTheRegisteredDevice()
    {
        _scans.RegisterDeviceScanner<TestScanner>("glossmeter-mock");
        _devices.RegisterDeviceClass<TestDevice>("glossmeter-mock");

        var scan = await _scans.StartScan(new StartScanRequest { DeviceClass = "glossmeter-mock" });

        Assert.Equal(DeviceScanStatus.Scanning, _scans.GetScan(scan.Identifier)!.Status);
        var available = Assert.Single(_devices.GetAvailableDevices());
        Assert.Equal("SN-glossmeter-mock", available.SerialNumber);

        var device = await _devices.ConnectDevice(available.Identifier, []);

        var testDevice = Assert.IsType<TestDevice>(device);
        Assert.True(testDevice.Connected);
        Assert.Equal("glossmeter-mock", testDevice.DeviceClass);
        Assert.Equal(["SN-glossmeter-mock"], testDevice.SerialNumbers);
        Assert.Same(device, _devices.GetConnectedDevice(available.Identifier));
    }

    [Fact]
    public async Task ScanWithoutClassRunsEveryRegisteredScanner()
    {
        _scans.RegisterDeviceScanner<TestScanner>("glossmeter");
        _scans.RegisterDeviceScanner<TestScanner>("glossmeter-mock");

        var scan = await _scans.StartScan(new StartScanRequest { DeviceClass = null });

        Assert.Equal(2, _scans.GetScan(scan.Identifier)!.FoundDevices.Count);
        Assert.Equal(["glossmeter", "glossmeter-mock"], _devices.GetAvailableDevices().Select(device => device.DeviceClass).Order());

        await _scans.StopScan(scan.Identifier);
        Assert.Null(_scans.GetScan(scan.Identifier));
    }

    [Fact]
    public async Task UnknownClassesAreRefused()
    {
        var scanError = await Assert.ThrowsAsync<DeviceConnectException>(
            () => _scans.StartScan(new StartScanRequest { DeviceClass = "no-such-class" }));
        Assert.Equal("E12", scanError.ErrorCode);

        // A device found by a scanner whose class has no device type cannot be connected.
        _scans.RegisterDeviceScanner<TestScanner>("scan-only");
        await _scans.StartScan(new StartScanRequest { DeviceClass = "scan-only" });
        var available = Assert.Single(_devices.GetAvailableDevices());

        var connectError = await Assert.ThrowsAsync<DeviceConnectException>(() => _devices.ConnectDevice(available.Identifier, []));
        Assert.Equal("E7", connectError.ErrorCode);
        Assert.Empty(_devices.GetConnectedDevices());
    }

    [Fact]
    public async Task CalibrationIsRecordedPerSerialNumber()
    {
        var calibrations = new DevicesCalibrationService(_configuration);
        var device = new TestDevice(new LifecycleService(_configuration)) { DeviceClass = "colorflex-l2-mock", SerialNumber = "CF1" };

        var result = await calibrations.ExecuteCalibration(device, "white");

        Assert.Equal("white", result.Details["key"]);
        var status = await calibrations.GetCalibrationStatus("CF1", "colorflex-l2-mock");
        var info = status!.Calibrations["white"];
        Assert.Equal(CalibrationStatus.CalibrationValid, info.Status);
        Assert.Equal(TimeSpan.FromDays(7), info.OverdueInterval);
        Assert.True(File.Exists(Path.Combine(_dataDirectory, "data", "colorflex-l2-mock", "CF1_calibration.json")));

        await Assert.ThrowsAsync<DeviceCalibrationException>(() => calibrations.ExecuteCalibration(device, "black"));
    }
}
