/*
 * Drives a HunterLab ColorFlex over a serial port as a ConnectedDevice. Connect picks a port,
 * opens an M3apConnection, puts the instrument in remote mode and reads its identity, spectral
 * range and USB firmware. It then stores the connection, instrument and range together under
 * _stateLock and starts a background task that polls the system's port names. Measurements and the
 * green verification share ReadReflectance, which checks the scan status before
 * ColorFlexMeasurementConverter or GreenTileVerification use the values. Disconnect, DeviceRemoved
 * and the port watch all end in Release, which clears the shared state and disposes the
 * connection. Imaging members always throw.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SolneLia.Business.Colour;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.HunterLab.Business.DTOs;
using Jalsavo.Sdk.Devices.HunterLab.Business.Errors;
using Jalsavo.Sdk.Devices.HunterLab.Business.M3ap;

namespace Jalsavo.Sdk.Devices.HunterLab.Business;

/// <summary>
/// HunterLab ColorFlex (M3AP over its USB-CDC serial port) connected device.
/// </summary>
/// <param name="lifecycle">Platform services.</param>
public sealed class ColorFlexDevice(ILifecycle lifecycle) : ConnectedDevice
{
    /// <summary>
    /// The connection, instrument and spectral range are set together in Connect and cleared
    /// together in Release; null means not connected.
    /// </summary>
    private M3apConnection? _connection;
    private M3apInstrument? _instrument;
    private M3apSpectralRange? _spectralRange;
    /// <summary>
    /// Created by StartPortWatch and torn down by StopPortWatch; DeviceRemoved only cancels the
    /// source.
    /// </summary>
    private CancellationTokenSource? _portWatchCts;
    private Task? _portWatchTask;

    /// <summary>
    /// Guards the three connection fields as one unit. Release swaps the connection out under it,
    /// so when the watch task and Disconnect race, only one caller gets a non-null connection to
    /// dispose.
    /// </summary>
    private readonly Lock _stateLock = new();

    /// <inheritdoc/>
    public override async Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
    {
        // ResolvePort throws E113 before any port is opened when no matching instrument is found.
        var (portName, explicitPort) = await ResolvePort(parameters);

        // Opened before the try so the catch block can dispose it on any failure that follows.
        M3apConnection connection = M3apConnection.Open(portName);
        M3apInstrument instrument = new(connection);

        ColorFlexIdentity identity;
        M3apSpectralRange spectralRange;
        string? usbFirmware;
        try
        {
            // Remote mode is entered first; the catch leaves it again even when a later read is
            // what failed.
            await instrument.SetRemoteMode(remote: true);
            identity = await instrument.ReadIdentity();
            EnsureExpectedInstrument(identity, portName, explicitPort);
            spectralRange = await instrument.ReadSpectralRange();
            // A missing USB controller firmware is not fatal; the helper returns null and the
            // component list simply omits it.
            usbFirmware = await ReadUsbFirmware(instrument);
        }
        catch (Exception exception)
        {
            await LeaveRemoteMode(instrument);
            connection.Dispose();
            // Exceptions already in the DeviceException family are rethrown unchanged; anything
            // else, such as an I/O error, is wrapped as E100 with the port name.
            if (exception is DeviceException)
                throw;
            throw new DeviceConnectException(
                ColorFlexErrorCodes.E100UnableToConnect,
                $"Unable to connect to the instrument on {portName}: {exception.Message}",
                exception);
        }

        // Identity properties are only written after every read succeeded, so a failed Connect
        // leaves the previous values in place.
        SerialNumber = identity.SerialNumber;
        SerialNumbers = [identity.SerialNumber];
        ModelName = $"HunterLab ColorFlex {identity.Geometry}";
        FirmwareVersion = identity.FirmwareVersion;
        // Cleared first so repeated connections do not accumulate component entries.
        ComponentVersions.Clear();
        if (usbFirmware is not null)
            ComponentVersions.Add($"USB controller {usbFirmware}");

        lock (_stateLock)
        {
            _connection = connection;
            _instrument = instrument;
            _spectralRange = spectralRange;
        }
        // Registry bookkeeping for the port and serial; Release hands the port back with
        // ReleasePort when the connection is dropped.
        ColorFlexPortRegistry.ReservePort(portName, SerialNumber);
        ColorFlexPortRegistry.Remember(SerialNumber, portName);
        ConnectTime = DateTimeOffset.Now;
        // The watch starts only after the state is stored, so a port that vanishes right away
        // still finds a connection to release.
        StartPortWatch(portName);

        RLog.Info("ColorFlex connected: {Serial} ({Firmware}) on {Port}, " +
                  "{Low}-{High} nm in {Interval} nm steps",
            SerialNumber, FirmwareVersion ?? "unknown firmware", portName,
            spectralRange.LowNm, spectralRange.HighNm, spectralRange.IntervalNm);
        return true;
    }

    /// <inheritdoc/>
    public override async Task<bool> Disconnect()
    {
        // Stopping the watch first means its task has finished and cannot call Release while
        // remote mode is being left.
        await StopPortWatch();
        // A local copy, since Release may null the field concurrently.
        M3apInstrument? instrument = _instrument;
        if (instrument is not null)
            await LeaveRemoteMode(instrument);
        // Runs even when leaving remote mode failed, because LeaveRemoteMode logs DeviceExceptions
        // instead of throwing.
        Release();
        return true;
    }

    /// <inheritdoc/>
    public override void DeviceRemoved()
    {
        // Synchronous path: the watch is cancelled without awaiting it and no attempt is made to
        // leave remote mode before releasing.
        _portWatchCts?.Cancel();
        Release();
    }

    /// <summary>
    /// Throws E102 before Connect has succeeded or after any Release.
    /// </summary>
    private M3apInstrument RequireInstrument() =>
        _instrument ?? throw new DeviceCommunicationException(
            ColorFlexErrorCodes.E102CommunicationFailed, "The instrument is not connected.");

    private M3apSpectralRange RequireSpectralRange() =>
        _spectralRange ?? throw new DeviceCommunicationException(
            ColorFlexErrorCodes.E102CommunicationFailed, "The instrument is not connected.");

    private void EnsureExpectedInstrument(
        ColorFlexIdentity identity, string portName, bool explicitPort)
    {
        // Only instruments reporting type '1' are accepted.
        if (identity.InstrumentType != '1')
        {
            throw new DeviceConnectException(
                ColorFlexErrorCodes.E101UnsupportedInstrument,
                $"The instrument on {portName} reports type '{identity.InstrumentType}'; only the " +
                "ColorFlex (type '1') is supported.");
        }

        // The serial check applies only when the port came from the registry or a probe and a
        // serial is already known. It is case-insensitive, so a known "cf123" accepts "CF123". An
        // explicit comPort accepts any ColorFlex, whose serial is then adopted in Connect.
        if (!explicitPort && !string.IsNullOrWhiteSpace(SerialNumber) &&
            !string.Equals(identity.SerialNumber, SerialNumber, StringComparison.OrdinalIgnoreCase))
        {
            throw new DeviceConnectException(
                ColorFlexErrorCodes.E113DeviceNotFound,
                $"{portName} holds the ColorFlex '{identity.SerialNumber}', not '{SerialNumber}'.");
        }
    }

    /// <summary>
    /// Best effort: only DeviceExceptions are turned into null, and they are logged at debug level.
    /// </summary>
    private static async Task<string?> ReadUsbFirmware(M3apInstrument instrument)
    {
        try
        {
            return await instrument.ReadUsbFirmware();
        }
        catch (DeviceException exception)
        {
            RLog.Debug(exception, "The instrument on {Port} did not report its USB controller firmware.",
                instrument.PortName);
            return null;
        }
    }

    /// <summary>
    /// Best effort: DeviceExceptions are logged as warnings and swallowed, while other exception
    /// types still propagate.
    /// </summary>
    private static async Task LeaveRemoteMode(M3apInstrument instrument)
    {
        try
        {
            await instrument.SetRemoteMode(remote: false);
        }
        catch (DeviceException exception)
        {
            RLog.Warning(exception, "Unable to end the remote mode of the instrument on {Port}.",
                instrument.PortName);
        }
    }

    /// <summary>
    /// Chooses the COM port: an explicit "comPort" parameter, else the port
    /// remembered for the serial number, else a probe of all ports.
    /// </summary>
    private async Task<(string PortName, bool ExplicitPort)> ResolvePort(
        IEnumerable<DeviceOperationParameter>? parameters)
    {
        // The key match is case-insensitive and the first matching parameter wins; its value is
        // taken through ToString.
        string? portText = parameters?
            .FirstOrDefault(parameter =>
                parameter.Key.Equals("comPort", StringComparison.OrdinalIgnoreCase))
            ?.Value?.ToString();

        // An explicit port is normalized, so "3" becomes "COM3", and it skips the serial-number
        // check.
        if (!string.IsNullOrWhiteSpace(portText))
            return (NormalizePortName(portText), ExplicitPort: true);

        // A remembered port is used without probing; EnsureExpectedInstrument still verifies that
        // the instrument on it has the expected serial.
        if (!string.IsNullOrWhiteSpace(SerialNumber) &&
            ColorFlexPortRegistry.TryGetPort(SerialNumber!, out string? rememberedPort))
        {
            return (rememberedPort!, ExplicitPort: false);
        }

        // Falls back to probing every port and takes the first instrument whose serial matches
        // case-insensitively. With no known serial, only a candidate whose serial is also null
        // would match.
        IReadOnlyList<ColorFlexDeviceScanner.DiscoveredInstrument> instruments =
            await ColorFlexDeviceScanner.ProbePorts();
        ColorFlexDeviceScanner.DiscoveredInstrument? instrument =
            instruments.FirstOrDefault(candidate =>
                string.Equals(candidate.SerialNumber, SerialNumber, StringComparison.OrdinalIgnoreCase));
        if (instrument is not null)
            return (instrument.PortName, ExplicitPort: false);

        throw new DeviceConnectException(
            ColorFlexErrorCodes.E113DeviceNotFound,
            $"No ColorFlex with serial number '{SerialNumber}' was found on any COM port.");
    }

    /// <summary>
    /// Normalizes a port name so devices and the registry agree: a bare number
    /// means "COM&lt;n&gt;".
    /// </summary>
    internal static string NormalizePortName(string portName)
    {
        // Worked examples: " 4 " becomes "COM4", " com5 " becomes "COM5", and "com5" is
        // upper-cased the same way, so device and registry keys agree.
        string text = portName.Trim();
        return int.TryParse(text, out int number) ? $"COM{number}" : text.ToUpperInvariant();
    }

    private void StartPortWatch(string portName)
    {
        // A fresh source for each connection; the token is captured before the task starts.
        _portWatchCts = new CancellationTokenSource();
        CancellationToken token = _portWatchCts.Token;
        // Task.Run gets CancellationToken.None so the task always starts, and the loop watches the
        // token itself.
        _portWatchTask = Task.Run(() => WatchPort(portName, token), CancellationToken.None);
    }

    private async Task StopPortWatch()
    {
        // No watch is running, for example after DeviceRemoved's Release or before any Connect.
        if (_portWatchCts is null)
            return;
        // Cancel, then await the task; WatchPort catches its own cancellation and breaks, so the
        // catch below only covers an escaping OperationCanceledException.
        await _portWatchCts.CancelAsync();
        if (_portWatchTask is not null)
        {
            try
            {
                await _portWatchTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
        // The fields are cleared so the next Connect starts a new watch from scratch.
        _portWatchCts.Dispose();
        _portWatchCts = null;
        _portWatchTask = null;
    }

    /// <summary>
    /// Detects that the instrument no longer exists: Windows unplugs COM ports of
    /// a yanked USB-CDC device, and the port's name disappearing is its end.
    /// </summary>
    private async Task WatchPort(string portName, CancellationToken cancellationToken)
    {
        // Each pass waits PortWatchInterval, then checks whether the port is still listed;
        // cancellation during the wait ends the loop quietly.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(ColorFlexConstants.PortWatchInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The name is compared case-insensitively against the current port list; a missing
            // name is taken as the instrument being gone.
            if (!SerialPort.GetPortNames().Contains(portName, StringComparer.OrdinalIgnoreCase))
            {
                RLog.Error("ColorFlex {Serial}: {Port} has disappeared, reporting the " +
                           "instrument as disconnected.", SerialNumber, portName);
                // State is released before listeners are notified, so they see the device already
                // disconnected; the loop then stops after reporting once.
                Release();
                NotifyDeviceDisconnected();
                break;
            }
        }
    }

    /// <summary>
    /// Idempotent: a second call finds the connection already null and returns without touching the
    /// registry.
    /// </summary>
    private void Release()
    {
        M3apConnection? connection;
        lock (_stateLock)
        {
            connection = _connection;
            _connection = null;
            _instrument = null;
            _spectralRange = null;
        }
        if (connection is null)
            return;
        // The port is released in the registry before the connection is disposed.
        ColorFlexPortRegistry.ReleasePort(connection.PortName);
        connection.Dispose();
    }

    /// <inheritdoc/>
    public override Task ExecuteCommand(
        string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // No device commands exist, matching the empty list from GetCommands.
        throw new DeviceCommunicationException(
            ColorFlexErrorCodes.E111CommandNotFound,
            $"The command key \"{commandKey}\" does not exist.");
    }

    /// <inheritdoc/>
    public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands()
    {
        return Task.FromResult<IEnumerable<DeviceCommandDefinition>>([]);
    }

    /// <inheritdoc/>
    public override Task<(byte[] Data, string MimeType)> GetImage(
        string sourceKey, double? exposureTimeMilliseconds, double? quality = 1)
        => throw ImagingNotSupported();

    /// <inheritdoc/>
    public override void StartImageStream(
        string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1,
        string? mimeType = null, double? quality = null)
        => throw ImagingNotSupported();

    /// <inheritdoc/>
    public override void StopImageStream(string sourceKey)
        => throw ImagingNotSupported();

    /// <inheritdoc/>
    public override void ConfigureImageStream(
        string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null,
        string? mimeType = null, double? quality = null)
        => throw ImagingNotSupported();

    /// <inheritdoc/>
    public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey)
        => throw ImagingNotSupported();

    /// <inheritdoc/>
#pragma warning disable CS1998, CS0162
    public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(
        string sourceKey,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        throw ImagingNotSupported();
        yield break;
    }
#pragma warning restore CS1998, CS0162

    /// <summary>
    /// Shared by every imaging member so they all fail with the same E112 code.
    /// </summary>
    private static DeviceImageException ImagingNotSupported() =>
        new(ColorFlexErrorCodes.E112ImagingNotSupported,
            "The ColorFlex does not provide images.");

    /// <inheritdoc/>
    public override async Task<MeasurementComponent> ExecuteMeasurement(
        string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // Only the exact, case-sensitive key "measure" is accepted, as advertised by
        // GetMeasurementTriggers.
        if (measurementKey != "measure")
        {
            throw new DeviceMeasureException(
                ColorFlexErrorCodes.E110MeasurementTriggerNotFound,
                $"The measurement key \"{measurementKey}\" does not exist.");
        }

        // Conditions are parsed before scanning, so invalid input fails without taking a reading.
        IReadOnlyList<ColourConditions> conditions = ParseMeasurementParameters(parameters);
        (IReadOnlyList<double> reflectance, IReadOnlyList<double> wavelengths) =
            await ReadReflectance();

        MeasurementComponent component = ColorFlexMeasurementConverter.Convert(new ColorFlexReading()
        {
            Reflectance = reflectance,
            Wavelengths = wavelengths,
            Conditions = conditions,
            Timestamp = DateTimeOffset.Now
        });
        // The converted component is both published to listeners and returned to the caller.
        NotifyMeasurementPublished(component);
        return component;
    }

    /// <summary>
    /// Reads one photometric scan and checks its instrument status.
    /// </summary>
    private async Task<(IReadOnlyList<double> Reflectance, IReadOnlyList<double> Wavelengths)>
        ReadReflectance()
    {
        // Both throw E102 when the device is not connected.
        M3apInstrument instrument = RequireInstrument();
        M3apSpectralRange spectralRange = RequireSpectralRange();

        // Remote mode is set again before every scan, including green-tile verification.
        await instrument.SetRemoteMode(remote: true);
        (M3apStatus status, float[] values) =
            await instrument.ReadPhotometricData();
        // Checked before the general status test. An all-zero scan counts as unstandardized, and
        // so does an empty array, since All is true for no elements.
        if (status.NeedsStandardization() || values.All(value => value == 0f))
        {
            throw new DeviceCalibrationException(
                ColorFlexErrorCodes.E106StandardizationRequired,
                "The instrument requires standardization before measuring. Run the black and " +
                "then the white standardization.",
                ExceptionCategory.Calibration);
        }
        // Any other status flag left set fails the measurement with its description.
        if (status != M3apStatus.Ok)
        {
            throw new DeviceMeasureException(
                ColorFlexErrorCodes.E108MeasurementFailed,
                "The measurement failed: " + status.Describe() + ".",
                ExceptionCategory.Hardware);
        }

        // A length mismatch is only logged; wavelengths are generated for the count actually
        // received, so both lists stay the same length.
        if (values.Length != spectralRange.Points)
        {
            RLog.Warning("ColorFlex {Serial} sent {Count} spectral values, {Points} were announced.",
                SerialNumber, values.Length, spectralRange.Points);
        }
        return (values.Select(value => (double)value).ToList(),
            spectralRange.Wavelengths(values.Length));
    }

    /// <summary>
    /// Parses the "conditions" parameter ("D65/10,F11/10", default "D65/10").
    /// </summary>
    internal static IReadOnlyList<ColourConditions> ParseMeasurementParameters(
        IEnumerable<DeviceOperationParameter>? parameters)
    {
        // Unlike comPort, this key match is case-sensitive; an absent, empty or whitespace value
        // falls back to D65/10.
        string? conditionsText = parameters?
            .FirstOrDefault(parameter => parameter.Key == "conditions")
            ?.Value?.ToString();
        if (string.IsNullOrWhiteSpace(conditionsText))
            conditionsText = "D65/10";

        List<ColourConditions> conditions = [];
        // Example: "D65/10, F11/10,,D65/10" splits into "D65/10", "F11/10" and "D65/10"; the empty
        // entry is dropped and trimming applies, and the repeated D65/10 is skipped below, leaving
        // two conditions in input order.
        string[] tokens = conditionsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int index = 0; index < tokens.Length; index++)
        {
            string token = tokens[index];
            // A token fails when it does not parse or when CieTables has no table for its
            // illuminant; the whole call then throws E114 naming that token.
            if (!ColourConditions.TryParse(token, out ColourConditions condition) ||
                CieTables.Illuminant(condition.Illuminant) == null)
            {
                throw new DeviceMeasureException(
                    ColorFlexErrorCodes.E114InvalidCondition,
                    $"The condition \"{token}\" is not valid. Use \"<illuminant>/<observer>\" " +
                    "pairs such as \"D65/10\" or \"F11/2\".",
                    ExceptionCategory.Validation);
            }
            // Duplicates are skipped when Contains finds an equal condition, so each condition is
            // converted once.
            if (!conditions.Contains(condition))
                conditions.Add(condition);
        }
        return conditions;
    }

    /// <inheritdoc/>
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers()
    {
        // The identifier and parameter key must match the strings ExecuteMeasurement and
        // ParseMeasurementParameters look for.
        DeviceCommandDefinition measure = new()
        {
            Identifier = "measure",
            Title = "Measure",
            Category = "measure",
            Parameters =
            {
                new DeviceOperationParameterDefinition
                {
                    Key = "conditions",
                    Type = DeviceOperationParameterTypes.Default,
                    Description = "Comma-separated illuminant/observer conditions for the colorimetric " +
                        "values, e.g. \"D65/10,F11/10\". Any CIE 015 illuminant (D65, D50, A, C, F1-F12, " +
                        "...); observers: 2 or 10. Default: D65/10."
                }
            }
        };
        return Task.FromResult<IEnumerable<DeviceCommandDefinition>>([measure]);
    }

    /// <inheritdoc/>
    public override Task<IEnumerable<MeasurementProfile>> GetMeasurementProfiles()
    {
        // Each profile is only a preset "conditions" value that goes through
        // ParseMeasurementParameters like user input.
        return Task.FromResult<IEnumerable<MeasurementProfile>>(
        [
            ConditionProfile("color-d65-10", "Color (D65 / 10°)", "D65/10"),
            ConditionProfile("color-d65-2", "Color (D65 / 2°)", "D65/2"),
            ConditionProfile("color-a-10", "Color (A / 10°)", "A/10"),
            ConditionProfile("color-c-2", "Color (C / 2°)", "C/2"),
            ConditionProfile("color-d65-f11-10", "Color (D65 + F11 / 10°)", "D65/10,F11/10")
        ]);
    }

    private static MeasurementProfile ConditionProfile(string identifier, string title, string conditions)
    {
        return new MeasurementProfile()
        {
            Identifier = identifier,
            Title = title,
            Parameters =
            [
                new DeviceOperationParameter
                {
                    Key = "conditions",
                    Value = conditions
                }
            ]
        };
    }

    /// <inheritdoc/>
    public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations()
    {
        // The black-then-white order appears only in the descriptions; ExecuteCalibration does not
        // enforce it.
        return Task.FromResult<IEnumerable<DeviceCalibrationDefinition>>(
        [
            new DeviceCalibrationDefinition
            {
                Identifier = "black",
                Title = "Standardize: Black",
                Description = "Place the black glass (bottom of scale) on the sample port before starting. " +
                    "Run this first, then the white standardization.",
                Category = "calibration"
            },
            new DeviceCalibrationDefinition
            {
                Identifier = "white",
                Title = "Standardize: White",
                Description = "Place the white tile (top of scale) on the sample port before starting. " +
                    "Run this after the black standardization.",
                Category = "calibration"
            },
            new DeviceCalibrationDefinition
            {
                Identifier = "green",
                Title = "Verify: Green Tile",
                Description = "Place the green tile on the sample port before starting. Run this after " +
                    "the standardization; pass the certified X, Y, Z (D65/10) from the tile's " +
                    "certificate. Fails when X, Y or Z deviates by more than the tolerance (default ±0.3).",
                Category = "calibration",
                Parameters = GreenTileVerification.ParameterDefinitions.ToList()
            }
        ]);
    }

    /// <inheritdoc/>
    public override async Task<CalibrationResult> ExecuteCalibration(
        string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // Green is a verification scan, not a standardization, and it bypasses the level switch
        // below.
        if (calibrationKey == "green")
            return await VerifyGreenTile(parameters);

        // Black maps to standardization level 0 and white to level 1; any other key throws E109.
        int level = calibrationKey switch
        {
            "black" => 0,
            "white" => 1,
            _ => throw new DeviceCalibrationException(
                ColorFlexErrorCodes.E109CalibrationNotFound,
                $"The calibration key \"{calibrationKey}\" does not exist.")
        };

        M3apInstrument instrument = RequireInstrument();
        await instrument.SetRemoteMode(remote: true);
        M3apStatus status = await instrument.Standardize(level);
        // After the black level the instrument still asks for the white level;
        // that pending request is not a failure.
        if (level == 0)
            status &= ~M3apStatus.RequiresLevel1;
        // Any flag still set after the black-level mask fails with E107.
        if (status != M3apStatus.Ok)
        {
            throw new DeviceCalibrationException(
                ColorFlexErrorCodes.E107StandardizationFailed,
                $"The {calibrationKey} standardization failed: {status.Describe()}.",
                ExceptionCategory.Hardware);
        }

        // A successful standardization carries no result data.
        return CalibrationResult.Empty;
    }

    /// <summary>
    /// Verification compares measured X, Y and Z (D65/10) with the
    /// certificate's targets; readings go through the same status
    /// interpretation as any other measurement.
    /// </summary>
    private async Task<CalibrationResult> VerifyGreenTile(
        IEnumerable<DeviceOperationParameter>? parameters)
    {
        // The reference is parsed before scanning, so bad certificate parameters fail without a
        // reading.
        GreenTileReference reference = GreenTileVerification.ParseReference(parameters);
        (IReadOnlyList<double> reflectance, IReadOnlyList<double> wavelengths) =
            await ReadReflectance();
        GreenTileResult measurement =
            GreenTileVerification.Evaluate(reference, reflectance, wavelengths);
        // The conclusion is built from the measurement and this instrument's serial number.
        return GreenTileVerification.Conclude(measurement, SerialNumber);
    }
}
