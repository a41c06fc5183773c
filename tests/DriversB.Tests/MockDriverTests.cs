/*
 * Connects four mock drivers through DriverHost and checks what each measures. The ColorFlex
 * mock's colour comes from its spectrum, the Aesthetix and Tams mocks replay shipped .rae files,
 * and the ID inline mock's haze is averaged over its ROIs. Each test registers the scanner and
 * device type under one class name before ScanAndConnect, and each test's host has its own
 * temporary folder.
 */
using Jalsavo.Sdk.Devices.Aesthetix.Business.Mock;
using Jalsavo.Sdk.Devices.Aesthetix.Models;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.HunterLab.Business.Mock;
using Jalsavo.Sdk.Devices.Id.Business.Mock;
using Jalsavo.Sdk.Devices.Tams.Business.Mock;

namespace DriversB.Tests;

public sealed class MockDriverTests : IDisposable
{
    private readonly DriverHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task ColorFlexMockMeasuresColourFromItsSpectrum()
    {
        _host.Scans.RegisterDeviceScanner<MockColorFlexDeviceScanner>("colorflex-l2-mock");
        // Registering the device type is what lets ScanAndConnect connect the device found;
        // without it the connect is refused.
        _host.Devices.RegisterDeviceClass<MockColorFlexDevice>("colorflex-l2-mock");

        var (device, available) = await _host.ScanAndConnect("colorflex-l2-mock");
        Assert.IsType<MockColorFlexDevice>(device);

        var measurement = await device.ExecuteMeasurement("measure");

        var spectrum = Assert.IsType<List<double>>(DriverHost.Value(measurement, "SPECTRAL"));
        var wavelengths = Assert.IsType<List<double>>(DriverHost.Value(measurement, "SPECTRAL_WAVELENGTHS"));
        // The spectrum holds one value per wavelength.
        Assert.Equal(wavelengths.Count, spectrum.Count);
        var lightness = Convert.ToDouble(DriverHost.Value(measurement, "LAB_L@D65/10"));
        Assert.InRange(lightness, 0, 100);
        // The calibration key list is the driver's own: an unknown key is refused.
        await Assert.ThrowsAsync<DeviceCalibrationException>(() => device.ExecuteCalibration("purple"));

        Assert.True(await _host.Devices.DisconnectDevice(available.Identifier));
        Assert.Empty(_host.Devices.GetConnectedDevices());
    }

    [Fact]
    public async Task AesthetixMockReplaysTheShippedMeasurement()
    {
        // The file is shipped before connecting, so it is already in the data folder whenever the
        // device reads it.
        _host.Ship("aesthetix-mock.rae");
        _host.Scans.RegisterDeviceScanner<AesthetixMockDeviceScanner>("aesthetix-mock");
        _host.Devices.RegisterDeviceClass<AesthetixMockDevice>("aesthetix-mock");

        var (device, available) = await _host.ScanAndConnect("aesthetix-mock");

        // Only the gloss metric group is requested, and its value must equal the shipped 88.4
        // exactly.
        var measurement = await device.ExecuteMeasurement("measure",
            [new DeviceOperationParameter { Key = "metricGroupKeys", Value = new[] { MetricIds.Gloss } }]);

        Assert.Equal(88.4, Convert.ToDouble(DriverHost.Value(measurement, "glossValue")));
        // Without metric groups nothing is measured.
        await Assert.ThrowsAsync<DeviceMeasureException>(() => device.ExecuteMeasurement("measure"));

        Assert.True(await _host.Devices.DisconnectDevice(available.Identifier));
    }

    [Fact]
    public async Task IdInlineMockMeasuresAveragesOverItsRois()
    {
        _host.Scans.RegisterDeviceScanner<IdInlineMockDeviceScanner>("id-inline-mock");
        _host.Devices.RegisterDeviceClass<IdInlineMockDevice>("id-inline-mock");

        var (device, available) = await _host.ScanAndConnect("id-inline-mock");
        Assert.Equal("12345", available.SerialNumber);

        // includeAttachments asks for the measurement image checked below.
        var measurement = await device.ExecuteMeasurement("measure",
            [new DeviceOperationParameter { Key = "includeAttachments", Value = true }]);

        var roiHaze = Assert.IsType<double[]>(DriverHost.Value(measurement, "roiHaze"));
        // One haze value per ROI, seven in all.
        Assert.Equal(7, roiHaze.Length);
        // Outer ROIs 1-4 and centre ROIs 5-7 weigh as two groups.
        var expected = (roiHaze.Take(4).Average() + roiHaze.Skip(4).Take(3).Average()) / 2;
        // Each group counts as half, whatever its size: for example, outer mean 1.0 and centre
        // mean 2.0 give 1.5. The driver's value must match this figure rounded to four decimals.
        Assert.Equal(Math.Round(expected, 4), Convert.ToDouble(DriverHost.Value(measurement, "hazeValue")), 6);
        var image = DriverHost.Flatten(measurement).First(component => component.Name == "measurementImage");
        Assert.NotNull(image.Data);

        Assert.True(await _host.Devices.DisconnectDevice(available.Identifier));
    }

    [Fact]
    public async Task TamsMockReplaysTheShippedMeasurementAndNeedsItsFile()
    {
        _host.Scans.RegisterDeviceScanner<TamsMockDeviceScanner>("tams-mock");
        _host.Devices.RegisterDeviceClass<TamsMockDevice>("tams-mock");

        var (device, available) = await _host.ScanAndConnect("tams-mock");
        Assert.IsType<TamsMockDevice>(device);

        // The data file is read at measurement time: without it the measurement fails.
        await Assert.ThrowsAsync<FileNotFoundException>(() => device.ExecuteMeasurement("measure"));

        // Shipping after the connect still works, because the file is read only when measuring.
        _host.Ship("tams-mock.rae");
        var measurement = await device.ExecuteMeasurement("measure");
        // The replayed contrast is compared to three decimals.
        Assert.Equal(54.2, Convert.ToDouble(DriverHost.Value(measurement, "contrast")), 3);

        Assert.True(await _host.Devices.DisconnectDevice(available.Identifier));
    }
}
