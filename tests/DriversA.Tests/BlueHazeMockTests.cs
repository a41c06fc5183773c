/*
 * Drives the BlueHaze mock through the hub services: scan, connect, calibrate the analyser axes,
 * then measure. It also checks that measuring before that calibration is refused, and calls the
 * region finder directly on a synthetic frame. The constructor hands the hub to Ioc.Initialize;
 * the hub's GetService answers only IDevicesConfigurationService, with its own configuration, and
 * returns null for every other type.
 */
using BlueHaze.Core;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.BlueHaze.Business.Mock;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.SeltaVex.Services.Ioc;

namespace DriversA.Tests;

public sealed class BlueHazeMockTests : IDisposable
{
    private readonly Hub _hub = new();

    public BlueHazeMockTests() => Ioc.Initialize(_hub);

    public void Dispose() => _hub.Dispose();

    /// <summary>
    /// Shorthand that builds one keyed operation parameter.
    /// </summary>
    private static DeviceOperationParameter P(string key, object? value) => new() { Key = key, Value = value };

    [Fact]
    public async Task ScanConnectCalibrateAxesThenMeasureHaze()
    {
        var (_, available) = await _hub.ScanFor<BlueHazeMockDeviceScanner, BlueHazeMockDevice>("blue-haze-detector-mock");
        Assert.Equal(BlueHazeMockDeviceScanner.SerialNumber, available.SerialNumber);
        var device = await _hub.Devices.ConnectDevice(available.Identifier, []);

        // Sweeps the axis in 30 degree steps, one reading per step. The fitted maximum must land
        // within one degree of the rig's true axis.
        var calibration = await device.ExecuteCalibration("analyserAxes", [P("stepDeg", 30), P("average", 1)]);
        // The fitted axis finds the simulated sample's brightest angle.
        Assert.Equal(SimulatedRig.TrueAxisDeg, (double)calibration.Details["maxAngleDeg"]!, 1.0);

        var measurement = await _hub.Commands.ExecuteMeasurement(device, "measure", [P("average", 1), P("includeAttachments", false)]);

        // Picks the single component with this name among those passed in and converts its value
        // to double. Single throws if the name is missing or repeated.
        double Value(IEnumerable<MeasurementComponent> components, string name) =>
            Convert.ToDouble(((SingleMeasurementData)components.Single(component => component.Name == name).Data!).Value);
        // The exposure sits in a nested acquisition component, not at the top level, so it is
        // searched for there.
        var acquisition = measurement.Components!.Single(component => component.Name == "acquisition").Components!;
        // The peak signal per millisecond follows from the peak and the exposure it was taken with.
        Assert.Equal(Value(measurement.Components!, "peak.dn.bluehaze") / Value(acquisition, "exposure.ms.bluehaze"),
            Value(measurement.Components!, "peak.dn.per.ms.bluehaze"), 6);
        Assert.InRange(Value(measurement.Components!, "dolp.bluehaze"), 0.01, 1);
        Assert.True(await _hub.Devices.DisconnectDevice(available.Identifier));
    }

    [Fact]
    public async Task MeasuringBeforeTheAxesAreCalibratedIsRefused()
    {
        var (_, available) = await _hub.ScanFor<BlueHazeMockDeviceScanner, BlueHazeMockDevice>("blue-haze-detector-mock");
        var device = await _hub.Devices.ConnectDevice(available.Identifier, []);

        // The axes were never calibrated on this connection, so the measurement is refused.
        var error = await Assert.ThrowsAsync<DeviceMeasureException>(() => device.ExecuteMeasurement("measure"));
        Assert.Equal("E132", error.ErrorCode);
    }

    [Fact]
    public void ABrightRowOnePixelTallIsNoPatch()
    {
        var pixels = new ushort[64 * 64];
        // Fills only row 32 of the 64x64 image: the fill starts at index 32 * 64 = 2048 and covers
        // 64 pixels. The bright area is therefore one pixel tall, and FindPatch must return null.
        Array.Fill(pixels, (ushort)4000, 32 * 64, 64);

        Assert.Null(Roi.FindPatch(new Frame(64, 64, 12, pixels, 1, 1)));
    }
}
