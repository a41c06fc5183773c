using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SolneLia.Business.Colour;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.DataVault.SyntheticData;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.HunterLab.Business.DTOs;
using Jalsavo.Sdk.Devices.HunterLab.Business.Errors;

namespace Jalsavo.Sdk.Devices.HunterLab.Business.Mock;

/// <summary>
/// A simulated ColorFlex for developing and demonstrating without the hardware.
///
/// <para>It produces the same kind of reading a real instrument does — one Measurement Component per flash. The spectrum is a synthetic
/// paint sample, drawn anew on each connection, given a little noise each reading. Connection, the model, and the firmware version are
/// fixed, so it never touches a serial port.</para>
/// </summary>
public sealed class MockColorFlexDevice(ILifecycle lifecycle) : ConnectedDevice(lifecycle)
{
    // The wavelengths the ColorFlex reports, 400–700 nm in 10 nm steps.
    private static readonly IReadOnlyList<double> Wavelengths = Enumerable.Range(0, 31).Select(index => 400 + index * 10.0).ToList();

    // Long enough for the UI to show the instrument working, short enough to ignore once it does.
    private static readonly System.TimeSpan FlashDuration = System.TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// The model and firmware the scanner announces are these same constants, so the mock device
    /// and its scanner always agree.
    /// </summary>
    internal const string ModelName45To0 = "HunterLab ColorFlex 45/0";
    internal const string Firmware = "Mock";

    private readonly System.Random _random = new();
    /// <summary>
    /// Drawn here as well as in Connect, so a reading taken before any connection still has a
    /// sample to scatter around.
    /// </summary>
    private SyntheticSpectrum _sample = SyntheticSpectra.Sample(Wavelengths, new System.Random());

    /// <summary>
    /// A fresh real device is built for each call, carrying this serial number, so commands,
    /// triggers, profiles and calibrations are listed exactly as the instrument lists them.
    /// </summary>
    private ColorFlexDevice RealDevice() => new(lifecycle)
    {
        DeviceClass = "colorflex-l2",
        SerialNumber = SerialNumber,
        SerialNumbers = [SerialNumber],
    };

    public override Task<bool> Connect(IEnumerable<DeviceOperationParameter>? parameters)
    {
        // A different paint each connection.
        _sample = SyntheticSpectra.Sample(Wavelengths, _random);
        ModelName = ModelName45To0;
        FirmwareVersion = Firmware;
        ConnectTime = System.DateTimeOffset.Now;
        RLog.Info("MockColorFlexDevice.Connect({Serial})", SerialNumber);
        return Task.FromResult(true);
    }

    public override Task<bool> Disconnect() => Task.FromResult(true);

    public override void DeviceRemoved()
    {
    }

    public override async Task<MeasurementComponent> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // Only the one trigger the real device offers is simulated; any other key fails with the
        // same error code the real device uses.
        if (measurementKey != "measure")
        {
            throw new DeviceMeasureException(
                ColorFlexErrorCodes.E110MeasurementTriggerNotFound,
                $"The measurement key \"{measurementKey}\" does not exist.",
                ExceptionCategory.NotSupported);
        }
        // Parsed before the delay, so bad measurement parameters fail at once, not after the
        // flash.
        var conditions = ColorFlexDevice.ParseMeasurementParameters(parameters);

        await Task.Delay(FlashDuration);

        // The synthetic reading is in percent; dividing by 100 gives the 0–1 reflectance the
        // converter takes, so 45.0 becomes 0.45.
        var reading = SyntheticSpectra.Reading(_sample, _random, 0.005, 0.05);
        var component = ColorFlexMeasurementConverter.Convert(new ColorFlexReading
        {
            Reflectance = [.. reading.Reflectance.Select(value => value / 100)],
            Wavelengths = reading.Wavelengths,
            Conditions = conditions,
            Timestamp = System.DateTimeOffset.Now,
        });
        NotifyMeasurementPublished(component);
        return component;
    }

    public override async Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // A key that does not exist is refused the same way the real instrument refuses one, so the demonstration behaves as the device would.
        if ((await GetCalibrations()).All(calibration => calibration.Identifier != calibrationKey))
        {
            throw new DeviceCalibrationException(
                ColorFlexErrorCodes.E109CalibrationNotFound,
                $"The calibration key \"{calibrationKey}\" does not exist.",
                ExceptionCategory.NotSupported);
        }

        // The green tile's reference comes from the parameters; every other calibration key passes
        // with an empty result.
        var reference = calibrationKey == "green"
            ? GreenTileVerification.ParseReference(parameters)
            : null;

        await Task.Delay(FlashDuration);

        // Only the green tile is verified; its reading scatters a little around the reference each time, as a real repeat does.
        if (reference is null)
        {
            return CalibrationResult.Empty;
        }
        // Each of X, Y and Z is shifted independently by a value in [-0.1, 0.1), so a reference Y
        // of 50.0 reads between 49.9 and 50.1.
        var measured = (reference.X + Scatter(), reference.Y + Scatter(), reference.Z + Scatter());
        return GreenTileVerification.Conclude(new GreenTileResult(reference, measured), SerialNumber);
    }

    /// <summary>
    /// NextDouble gives [0, 1); scaling by 2 and subtracting 1 gives [-1, 1), then 0.1 narrows it
    /// to ±0.1.
    /// </summary>
    private double Scatter() => (_random.NextDouble() * 2 - 1) * 0.1;

    #region Not simulated

    public override Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null) =>
        RealDevice().ExecuteCommand(commandKey, parameters);
    public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands() => RealDevice().GetCommands();
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers() => RealDevice().GetMeasurementTriggers();
    public override Task<IEnumerable<MeasurementProfile>> GetMeasurementProfiles() => RealDevice().GetMeasurementProfiles();
    public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations() => RealDevice().GetCalibrations();
    public override Task<(byte[] Data, string MimeType)> GetImage(string sourceKey, double? exposureTimeMilliseconds, double? quality = 1) =>
        throw ImagingNotSupported();
    public override void StartImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1, string? mimeType = null, double? quality = null) =>
        throw ImagingNotSupported();
    public override void StopImageStream(string sourceKey) => throw ImagingNotSupported();
    public override void ConfigureImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null, string? mimeType = null, double? quality = null) =>
        throw ImagingNotSupported();
    public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey) => throw ImagingNotSupported();
    public override async IAsyncEnumerable<(byte[] Data, string MimeType, System.DateTimeOffset Timestamp)> StreamImages(
        string sourceKey, [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken cancellationToken)
    {
        // Imaging is refused with a not-supported error rather than an empty image, matching the
        // real instrument.
        throw ImagingNotSupported();
        // Unreachable, but it makes the method an iterator, so the exception is raised on enumeration.
        yield break;
    }
    private static DeviceImageException ImagingNotSupported() => new(ColorFlexErrorCodes.E112ImagingNotSupported,
        "The ColorFlex does not provide images.", ExceptionCategory.NotSupported);

    #endregion
}
