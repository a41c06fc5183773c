/*
 * Tests the microscope mock end to end. The main test connects with a set format and rotation,
 * sets a scale and changes the format. It then captures a PNG and checks its size, pixel scale and
 * saved settings, and reads two frames from the live JPEG stream. A second test keeps the device
 * object after disconnecting it and checks that capturing is refused.
 */
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Microscopes.Business;
using Jalsavo.Sdk.Devices.Microscopes.Business.Mock;

namespace DriversA.Tests;

public sealed class MicroscopeMockTests : IDisposable
{
    private readonly Hub _hub = new();

    public void Dispose() => _hub.Dispose();

    private static DeviceOperationParameter P(string key, object? value) => new() { Key = key, Value = value };

    [Fact]
    public async Task ScanConnectCaptureWithScaleAndStreamFrames()
    {
        await _hub.ScanFor<MockMicroscopeDeviceScanner, MockMicroscopeDevice>("microscope-uvc-mock");
        // The scanner lists two cameras. ScanFor returns once the first appears, and both must be
        // listed by then.
        Assert.Equal(2, _hub.Devices.GetAvailableDevices().Count);
        var available = _hub.Devices.GetAvailableDevices().Single(device => device.SerialNumber == MockCameraBackend.PrimarySerialNumber);

        // The connect parameters set a 640x480 format and a 90 degree rotation; the rotation is
        // still applied after the format change below.
        var device = await _hub.Devices.ConnectDevice(available.Identifier, [P("width", 640), P("height", 480), P("rotation", 90)]);

        // The scale is calibrated at 640 wide; captured at 1280 wide a pixel spans half as much.
        await device.ExecuteCalibration("set-scale", [P("scale", "10x"), P("micrometresPerPixel", 2.5)]);
        await device.ExecuteCommand("set-format", [P("width", 1280), P("height", 720)]);
        var measurement = await _hub.Commands.ExecuteMeasurement(device, "capture");

        var image = Assert.IsType<FileBinaryData>(Assert.Single(measurement.Components!).Data);
        Assert.Equal("image/png", image.MimeType);
        // The image must start with the first four bytes of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.BinaryData![..4]);
        // Rotated by 90 degrees, so the encoded image is upright 720x1280.
        Assert.Equal((720, 1280), (image.Metadata!.Image!.Region!.Width, image.Metadata.Image.Region.Height));
        // 2.5 µm per pixel at 640 wide becomes 2.5 × 640 / 1280 = 1.25 µm, which is 0.00125 mm,
        // compared to nine decimals.
        Assert.Equal(0.00125, image.Metadata.Image.Scale!.MillimetersPerPixel, 9);
        // The settings are saved as <serial>_microscope-settings.json in the data folder the
        // configuration gives for this class.
        Assert.True(File.Exists(Path.Combine(_hub.Configuration.ServiceSettings.GetDataDirectoryForDevice("microscope-uvc-mock"),
            $"{MockCameraBackend.PrimarySerialNumber}_microscope-settings.json")));

        // The live stream delivers JPEG frames, each newer than the one before.
        device.StartImageStream("camera", null, 0.5, "image/jpeg");
        var frames = new List<(byte[] Data, string MimeType, DateTimeOffset Timestamp)>();
        await foreach (var frame in device.StreamImages("camera", CancellationToken.None))
        {
            frames.Add(frame);
            // Stops after two frames; breaking out of await foreach disposes the stream's
            // enumerator.
            if (frames.Count == 2) break;
        }
        Assert.All(frames, frame => Assert.Equal("image/jpeg", frame.MimeType));
        Assert.True(frames[1].Timestamp > frames[0].Timestamp);

        Assert.True(await _hub.Devices.DisconnectDevice(available.Identifier));
    }

    [Fact]
    public async Task ADisconnectedMicroscopeRefusesToCapture()
    {
        var (_, available) = await _hub.ScanFor<MockMicroscopeDeviceScanner, MockMicroscopeDevice>("microscope-uvc-mock");
        var device = await _hub.Devices.ConnectDevice(available.Identifier, []);
        await _hub.Devices.DisconnectDevice(available.Identifier);

        // The device object still exists but is disconnected, so the call fails with a connect
        // error rather than a measure error.
        await Assert.ThrowsAsync<DeviceConnectException>(() => device.ExecuteMeasurement("capture"));
    }
}
