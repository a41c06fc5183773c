/*
 * Measures the spectrophotometer mock under the D65/10 condition and checks that its colour values
 * agree with one another and that its spectrum grid is as expected. A second test checks that an
 * unknown condition fails the measurement with an error naming it.
 */
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Spectrophotometers.Business.Mock;

namespace DriversA.Tests;

public sealed class SpectrophotometerMockTests : IDisposable
{
    private readonly Hub _hub = new();

    public void Dispose() => _hub.Dispose();

    /// <summary>
    /// Searches only the direct children of the measurement for the single component with this
    /// name, and converts its value to double.
    /// </summary>
    private static double Value(MeasurementComponent measurement, string name) =>
        Convert.ToDouble(((SingleMeasurementData)measurement.Components!.Single(component => component.Name == name).Data!).Value);

    [Fact]
    public async Task ScanConnectMeasureColourFromTheSpectrum()
    {
        var (scan, available) = await _hub.ScanFor<MockSpectrophotometerDeviceScanner, MockSpectrophotometerDevice>("spectrophotometer-mock");
        Assert.Equal(MockSpectrophotometerDeviceScanner.SerialNumber, available.SerialNumber);
        var device = await _hub.Devices.ConnectDevice(available.Identifier, []);

        var measurement = await _hub.Commands.ExecuteMeasurement(device, "measure",
            [new DeviceOperationParameter { Key = "conditions", Value = "D65/10" }]);

        // Colour values carry the condition they were computed for as a suffix after @.
        double a = Value(measurement, "LAB_A@D65/10"), b = Value(measurement, "LAB_B@D65/10");
        Assert.InRange(Value(measurement, "LAB_L@D65/10"), 0, 100);
        // Chroma is the length of (a, b): for example, a = 3 and b = 4 give C = 5. The tolerance
        // is 0.02.
        Assert.Equal(Math.Sqrt(a * a + b * b), Value(measurement, "LCH_C@D65/10"), 0.02);
        double x = Value(measurement, "XYZ_X@D65/10"), y = Value(measurement, "XYZ_Y@D65/10"), z = Value(measurement, "XYZ_Z@D65/10");
        // Chromaticity x is X / (X + Y + Z): for example, X = 20, Y = 30 and Z = 50 give 0.2.
        Assert.Equal(x / (x + y + z), Value(measurement, "YXY_CX@D65/10"), 0.001);
        var wavelengths = (List<double>)((SingleMeasurementData)measurement.Components!.Single(component => component.Name == "SPECTRAL_WAVELENGTHS").Data!).Value!;
        // 31 samples from 400 to 700 nm means a 10 nm step, since (700 − 400) / 10 + 1 = 31.
        Assert.Equal((400d, 700d, 31), (wavelengths[0], wavelengths[^1], wavelengths.Count));
        Assert.InRange(Value(measurement, "GLOSS60_KM"), 4, 96);

        Assert.True(await _hub.Devices.DisconnectDevice(available.Identifier));
        await _hub.Scans.StopScan(scan.Identifier);
    }

    [Fact]
    public async Task AnUnknownConditionFailsTheMeasurement()
    {
        var (scan, available) = await _hub.ScanFor<MockSpectrophotometerDeviceScanner, MockSpectrophotometerDevice>("spectrophotometer-mock");
        var device = await _hub.Devices.ConnectDevice(available.Identifier, []);

        var error = await Assert.ThrowsAsync<DeviceMeasureException>(() => _hub.Commands.ExecuteMeasurement(device, "measure",
            [new DeviceOperationParameter { Key = "conditions", Value = "D99/10" }]));
        // The error message must name the condition that was refused.
        Assert.Contains("D99/10", error.Message);

        await _hub.Scans.StopScan(scan.Identifier);
    }
}
