/*
 * Simulates a Tams device without hardware. Connect, Disconnect and DeviceRemoved only print to
 * the console, and Connect and Disconnect always return true. Commands and calibrations print
 * their key and parameter values, then wait two seconds. GetImage renders a new PNG in memory on
 * every call, and ExecuteMeasurement returns the first measurement imported from a file on disk.
 * The command, trigger and calibration lists come from a short-lived TamsDevice built from this
 * mock's device class and serial number. The streaming members throw NotSupportedException.
 */
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Entities;
using SkiaSharp;

namespace Jalsavo.Sdk.Devices.Tams.Business.Mock;

/// <summary> A Tams stand-in: images are grids of random colours labelled with the source key, a measurement
/// is read from <c>tams-mock.rae</c> in the devices data directory, and commands and calibrations are
/// only logged. The command, trigger and calibration lists are those of a real Tams device.</summary>
public class TamsMockDevice : ConnectedDevice
{
    /// <summary>
    /// Supplies the devices data directory for the measurement file and is handed to every
    /// TamsDevice built for the definition lists.
    /// </summary>
    private ILifecycle _lifecycle;

    public TamsMockDevice(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    public override Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
    {
        Console.WriteLine("TamsMockDevice.Connect()");

        return Task.FromResult(true);
    }

    public override Task<bool> Disconnect()
    {
        Console.WriteLine("TamsMockDevice.Disconnect()");

        return Task.FromResult(true);
    }

    public override void DeviceRemoved()
    {
        Console.WriteLine("TamsMockDevice.DeviceRemoved()");
    }

    public override async Task<CalibrationResult> ExecuteCalibration(string calibrationKey,
        IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // Null parameters are treated as an empty sequence, so the printed line then ends with the
        // key followed by a comma and nothing after it.
        Console.WriteLine($"TamsMockDevice.Calibration {calibrationKey}, {string.Join(", ", (parameters ?? []).Select(parameter => parameter.Value))}");

        // The fixed two-second wait keeps the returned Task from completing at once, and the
        // result is always CalibrationResult.Empty whatever the key or parameters.
        await Task.Delay(2000);

        return CalibrationResult.Empty;
    }

    public override async Task ExecuteCommand(string commandKey,
        IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        Console.WriteLine($"TamsMockDevice.Command {commandKey}, {string.Join(", ", (parameters ?? []).Select(parameter => parameter.Value))}");

        await Task.Delay(2000);
    }

    public override Task<(byte[] Data, string MimeType)> GetImage(string sourceKey,
        double? exposureTimeMilliseconds, double? quality)
    {
        using SKBitmap bitmap = new(width: 2592, height: 1944);
        using SKCanvas canvas = new(bitmap);

        // Draw a simple 12x9 grid of random color rectangles
        Random random = new();

        // The tiles fit the bitmap exactly: 12 columns of 216 px make 2592 px and 9 rows of 216 px
        // make 1944 px, so no gap is left at the edges.
        for (int x = 0; x < 12; x++)
        {
            for (int y = 0; y < 9; y++)
            {
                // A new Random is created per call, so two requests for the same source key give
                // differently coloured grids.
                SKColor color = new((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));

                using SKPaint paint = new()
                {
                    Color = color,
                    Style = SKPaintStyle.Fill
                };

                canvas.DrawRect(x * 216, y * 216, 216, 216, paint);
            }
        }

        // Write the source key in the center of the image
        using SKFont font =
            new(typeface: SKTypeface.FromFamilyName(familyName: "Arial"), size: 48, scaleX: 1f, skewX: 0f);

        using SKPaint textPaint = new()
        {
            Color = SKColors.White,
            IsAntialias = true
        };

        // MeasureText returns the advance width and fills textBounds relative to the text origin
        // on the baseline, which is why the next two lines correct by Left and Top.
        float textWidth = font.MeasureText(sourceKey, out SKRect textBounds);

        // Subtracting the bounds offsets centres the drawn glyph box rather than the origin. For
        // example, a width of 300 and a Left of 2 give (2592 - 300) / 2 - 2 = 1144.
        float textX = (2592 - textWidth) / 2 - textBounds.Left;
        float textY = (1944 - textBounds.Height) / 2 - textBounds.Top;

        canvas.DrawText(sourceKey, textX, textY, font, textPaint);

        // Encode the bitmap to PNG
        using SKImage image = SKImage.FromBitmap(bitmap);
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);

        // The exposure time and quality arguments are not used, and the PNG is encoded at quality
        // 100 every time.
        return Task.FromResult((data.ToArray(), "image/png"));
    }

    // Image streaming is not available on the mock.
    public override void StartImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor, string? mimeType = null, double? quality = null) => throw new NotSupportedException("Image streaming is not supported by the mock.");
    public override void StopImageStream(string sourceKey) => throw new NotSupportedException("Image streaming is not supported by the mock.");
    public override void ConfigureImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null, string? mimeType = null, double? quality = null) => throw new NotSupportedException("Image streaming is not supported by the mock.");
    public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey) => throw new NotSupportedException("Image streaming is not supported by the mock.");
    public override IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(string sourceKey, System.Threading.CancellationToken cancellationToken) => throw new NotSupportedException("Image streaming is not supported by the mock.");

    public override async Task<MeasurementComponent> ExecuteMeasurement(string measurementKey,
        IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // With no ServiceSettings or no directory set, Path.Combine with an empty first part
        // yields just "tams-mock.rae", which resolves against the current working directory.
        string path = Path.Combine(_lifecycle.ServiceSettings?.DevicesDataDirectory ?? "", "tams-mock.rae");

        RaeFileImporter raeFileImporter = new();

        // A missing or unreadable file surfaces as the exception thrown by File.ReadAllBytesAsync.
        byte[] rae = await File.ReadAllBytesAsync(path);

        // First() throws if the file yields no measurements, and the measurement key and
        // parameters do not change which measurement is returned.
        return (await raeFileImporter.ImportMeasurementsFromByteArray(rae)).Measurements.First().Component;
    }

    public override async Task<IEnumerable<DeviceCommandDefinition>> GetCommands()
    {
        // The throwaway TamsDevice carries this mock's DeviceClass and a one-element SerialNumbers
        // list, so its definitions match those of a real device with the same serial number; the
        // two methods below build it the same way.
        TamsDevice device = new TamsDevice(_lifecycle)
        {
            DeviceClass = DeviceClass,
            SerialNumber = SerialNumber,
            SerialNumbers = [SerialNumber]
        };

        return await device.GetCommands();
    }

    public override async Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers()
    {
        TamsDevice device = new TamsDevice(_lifecycle)
        {
            DeviceClass = DeviceClass,
            SerialNumber = SerialNumber,
            SerialNumbers = [SerialNumber]
        };

        return await device.GetMeasurementTriggers();
    }

    public override async Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations()
    {
        TamsDevice device = new TamsDevice(_lifecycle)
        {
            DeviceClass = DeviceClass,
            SerialNumber = SerialNumber,
            SerialNumbers = [SerialNumber]
        };

        return await device.GetCalibrations();
    }
}
