/*
 * Simulates an ID inline device without hardware. Connecting, commands and calibrations report
 * success at once or after a fixed delay. Every image call returns one shared synthetic gradient
 * PNG. ExecuteMeasurement draws random per-ROI values around fixed typical levels and fills a
 * composite result with those arrays and their averages. It then converts that result to a
 * measurement component, publishes it and returns it. Command, trigger and calibration definitions
 * come from a freshly built IdDevice that carries this device's class and serial number.
 */
using System.Runtime.CompilerServices;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Helpers;
using Jalsavo.Sdk.Devices.Id.Business.Converters;
using Jalsavo.Sdk.Devices.Id.Models;

namespace Jalsavo.Sdk.Devices.Id.Business.Mock;

public class IdInlineMockDevice : ConnectedDevice
{
    /// <summary>
    /// Lazy encodes the PNG on first use, and every instance and call then returns the same byte
    /// array.
    /// </summary>
    private static readonly Lazy<byte[]> MockImage = new(CreateImage);

    private ILifecycle _lifecycle;

    /// <summary>
    /// Average treats these seven ROIs as a group of four followed by a group of three.
    /// </summary>
    private const int IdRois = 7;
    private const int TransmissionRois = 3;
    private const int ImageSize = 64;

    public IdInlineMockDevice(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    public override Task<bool> Connect(IEnumerable<DeviceOperationParameter>? parameters) => Task.FromResult(true);
    public override Task<bool> Disconnect() => Task.FromResult(true);

    public override void DeviceRemoved() { }

    public override async Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        await Task.Delay(500);
    }

    public override async Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        await Task.Delay(500);
        return CalibrationResult.Empty;
    }

    public override Task<(byte[] Data, string MimeType)> GetImage(
        string? sourceKey, double? exposureTimeMilliseconds, double? quality = 1.0)
        => Task.FromResult((MockImage.Value, "image/png"));

    public override void StartImageStream(
        string? sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1.0,
        string? mimeType = null, double? quality = null) { }

    public override void StopImageStream(string? sourceKey) { }

    public override void ConfigureImageStream(
        string? sourceKey, double? exposureTimeMilliseconds,
        double? scaleFactor = null, string? mimeType = null, double? quality = null) { }

    public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string? sourceKey)
        => Task.FromResult((MockImage.Value, "image/png"));

    public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(
        string? sourceKey,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            yield return (MockImage.Value, "image/png", DateTimeOffset.UtcNow);
            // Because the token is passed to the delay, a cancellation during the wait throws
            // instead of ending the loop at its next check.
            await Task.Delay(100, cancellationToken);
        }
    }

    public override Task<MeasurementComponent?> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // The flag stays true when there are no parameters, no "includeAttachments" key or a null
        // value. Any other value goes through Convert.ToBoolean, so false or "false" drop the
        // image, and a string it cannot parse throws.
        var includeAttachments = parameters?.FirstOrDefault(parameter => parameter.Key == "includeAttachments")?.Value is not { } includeAttachmentsValue
            || Convert.ToBoolean(includeAttachmentsValue);
        var idValues = Rois(0.9, 0.03, IdRois);
        var sharpnessValues = Rois(0.5, 0.02, IdRois);
        var clarityValues = Rois(0.2, 0.01, IdRois);
        var wavinessValues = Rois(42.0, 1.5, IdRois);
        var transmissionValues = Rois(90.0, 0.3, TransmissionRois);
        // The visible transmission is the plain mean of the three ROI values, rounded to one
        // decimal: 90.12, 89.95 and 90.03 average 90.033, which rounds to 90.0.
        var visibleTransmission = Math.Round(transmissionValues.Average(), 1);
        // Diffuse transmission is centred on 0.5 with a deviation of 0.05. The total adds it to
        // the visible value and rounds: 90.0 + 0.52 gives 90.5.
        var diffuseTransmission = Math.Round(0.5 + 0.05 * Gaussian(), 2);
        var result = new IdCompositeResultDto
        {
            InstrumentSn = SerialNumber,
            DateCreated = DateTime.UtcNow,
            Haze = Average(idValues),
            RoiHazeValues = idValues,
            RawIdValue = Average(idValues),
            RoiRawIdValues = idValues,
            Sharpness = Average(sharpnessValues),
            RoiSharpnessValues = sharpnessValues,
            Clarity = Average(clarityValues),
            RoiClarityValues = clarityValues,
            Waviness = Average(wavinessValues),
            RoiWavinessValues = wavinessValues,
            VisualTransmission = visibleTransmission,
            DiffuseTransmission = diffuseTransmission,
            TotalTransmission = Math.Round(visibleTransmission + diffuseTransmission, 1),
            RoiTransmissionValues = transmissionValues,
            MeasurementImage = includeAttachments ? MockImage.Value : null
        };

        // If the converter yields null, an empty StandardMeasurement component is published
        // instead.
        var component = new IdMeasurementComponentToResultConverter().ConvertToMeasurementComponent(result) ?? new MeasurementComponent { Type = MeasurementTypes.StandardMeasurement };
        // The timestamp is set only when the converter left it unset.
        component.SourceTimestamp ??= DateTimeOffset.UtcNow;
        NotifyMeasurementPublished(component);

        return Task.FromResult<MeasurementComponent?>(component);
    }

    /// <summary>
    /// All ROIs share one level drawn with deviation spread, and each ROI adds its own noise at
    /// half that spread. For example, typical 0.9, spread 0.03 and a draw of 1 give a level of
    /// 0.93, with ROIs scattered about ±0.015 around it.
    /// </summary>
    private static double[] Rois(double typical, double spread, int count)
    {
        var level = typical + (spread * Gaussian());
        return Enumerable.Range(0, count).Select(_ => Math.Round(level + (spread * 0.5 * Gaussian()), 4)).ToArray();
    }

    /// <summary>
    /// This averages the mean of ROIs 0–3 and the mean of ROIs 4–6, not all seven. With four values
    /// of 1 and three of 0 it gives 0.5, where a plain mean gives 0.5714. Fewer than five values
    /// leave the second group empty, and that Average throws.
    /// </summary>
    private static double Average(double[] rois) => Math.Round((rois.Take(4).Average() + rois.Skip(4).Take(3).Average()) / 2.0, 4);

    /// <summary>
    /// This is the Box–Muller standard normal. 1 − NextDouble lies in (0, 1], so Log is never given
    /// zero.
    /// </summary>
    private static double Gaussian() => Math.Sqrt(-2.0 * Math.Log(1.0 - Random.Shared.NextDouble())) * Math.Cos(2.0 * Math.PI * Random.Shared.NextDouble());

    private static byte[] CreateImage()
    {
        // Pixels form a diagonal ramp (x+y)·255/126. It runs from 0 at the top-left to 255 at the
        // bottom-right, and x=y=31 gives 125 by integer division.
        var pixels = new byte[ImageSize * ImageSize];
        for (var y = 0; y < ImageSize; y++)
            for (var x = 0; x < ImageSize; x++)
                pixels[(y * ImageSize) + x] = (byte)((x + y) * 255 / ((ImageSize * 2) - 2));
        return PngEncoder.EncodeGray8(pixels, ImageSize, ImageSize);
    }

    public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands() => RealDevice().GetCommands();
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers() => RealDevice().GetMeasurementTriggers();
    public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations() => RealDevice().GetCalibrations();

    /// <summary>
    /// A new IdDevice is built on every call, with SerialNumbers holding only this device's serial.
    /// </summary>
    private IdDevice RealDevice() => new(_lifecycle)
    {
        DeviceClass = DeviceClass,
        SerialNumber = SerialNumber,
        SerialNumbers = new[] { SerialNumber }
    };
}
