using Konicaminolta;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Spectrophotometers.Business.DTOs;
using Jalsavo.Sdk.Devices.Spectrophotometers.Business.Errors;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business;

/// <summary>
/// Implements the Jalsavo SDK device lifecycle for the Konica Minolta CM-25cG
/// spectrophotometer.
/// </summary>
/// <remarks>
/// <para>
/// All CM-MISDK calls are funnelled into the single <see cref="KmMiSdk"/> worker thread.
/// </para>
/// <para>
/// Measurements started with the instrument button are surfaced by polling
/// <c>IsThereTriggerData</c>: the CM-25cG is connected with trigger mode enabled, and when
/// measurement data is waiting the device reads it out, deletes it from the instrument's
/// buffer and publishes it as a measurement.
/// </para>
/// </remarks>
public sealed class SpectrophotometerDevice(ILifecycle lifecycle) : ConnectedDevice(lifecycle)
{
    private int _comPort = -1;

    private int _waveLengthStart;
    private int _waveLengthPitch;

    private CancellationTokenSource? _triggerPollCts;
    private Task? _triggerPollTask;

    /// <inheritdoc />
    public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations() =>
        Task.FromResult<IEnumerable<DeviceCalibrationDefinition>>(
        [
            new DeviceCalibrationDefinition
            {
                Identifier = "zero",
                Title = "Zero Calibration",
                Description = "Place the instrument on the zero calibration box before starting.",
                Category = "calibration"
            },
            new DeviceCalibrationDefinition
            {
                Identifier = "white",
                Title = "White Calibration",
                Description = "Place the instrument on the white calibration plate before starting.",
                Category = "calibration"
            },
            new DeviceCalibrationDefinition
            {
                Identifier = "gloss",
                Title = "Gloss Calibration",
                Description = "Place the instrument on the gloss calibration box before starting.",
                Category = "calibration"
            }
        ]);

    /// <summary>
    /// Runs one of the CM-25cG calibrations.
    /// </summary>
    /// <remarks>
    /// Position requirements are validated by the instrument: a tilted instrument is
    /// rejected with error 140, and white must come after zero (otherwise 130).
    /// </remarks>
    public override async Task<CalibrationResult> ExecuteCalibration(
        string calibrationKey,
        IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        await KmMiSdk.Run(sdk =>
        {
            // An unknown key throws before any SDK calls are made, still on the worker thread, and
            // comes back through the awaited Run.
            ReturnMessage result = calibrationKey switch
            {
                "zero" => sdk.PerformZeroCalibration(_comPort),
                "white" => sdk.PerformWhiteCalibration(_comPort),
                "gloss" => sdk.PerformGlossCalibration(_comPort),
                _ => throw new DeviceCalibrationException(
                    SpectrophotometerErrorCodes.E65CalibrationNotFound,
                    $"The calibration key \"{calibrationKey}\" does not exist.",
                    ExceptionCategory.NotFound)
            };

            // Any non-normal code, including the position and order codes, is turned into an
            // exception with an operator action.
            if (!ErrorDefine.IsNormalCode(result.errorCode))
            {
                throw CalibrationFailed(calibrationKey, result.errorCode);
            }
        });

        return CalibrationResult.Empty;
    }

    /// <summary>Maps a calibration error code to an actionable exception.</summary>
    /// <remarks>
    /// Messages describe the operator action for the error codes the instrument reports
    /// during calibration.
    /// </remarks>
    internal static DeviceCalibrationException CalibrationFailed(string calibrationKey, int errorCode)
    {
        // Codes not listed get the generic message that carries only the number.
        string? action = errorCode switch
        {
            120 =>
                $"the instrument did not accept the reading. Place it flat on the " +
                $"{CalibrationTarget(calibrationKey)} and start the calibration again.",
            130 =>
                calibrationKey == "white"
                    ? "the zero calibration must be completed first."
                    : "an earlier calibration must be completed first: zero, then white.",
            140 =>
                $"the instrument is tilted. Place it flat on the " +
                $"{CalibrationTarget(calibrationKey)}.",
            114 =>
                "the finder is open. Close it and start the calibration again.",
            180 =>
                "the battery is low. Charge it or connect the instrument to a power supply.",
            _ => null
        };

        // Every calibration failure uses E62, whatever the SDK code. The SDK code is only in the
        // message.
        return new DeviceCalibrationException(
            SpectrophotometerErrorCodes.E62SdkError,
            action is null
                ? $"The {calibrationKey} calibration failed with CM-MISDK error code {errorCode}."
                : $"The {calibrationKey} calibration failed: {action} (CM-MISDK error code {errorCode})",
            ExceptionCategory.Device);
    }

    private static string CalibrationTarget(string calibrationKey) => calibrationKey switch
    {
        "zero" => "zero calibration box",
        "white" => "white calibration plate",
        "gloss" => "gloss calibration box",
        _ => "calibration target"
    };

    /// <inheritdoc />
    public override async Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
    {
        // The port is resolved before anything is opened, so a failed lookup leaves no port
        // reserved.
        int comPort = await ResolveComPort(parameters);

        await KmMiSdk.Run(sdk => ConnectCore(sdk, comPort));

        // _comPort is set only after ConnectCore succeeds. A failed connect keeps it at -1, and
        // Disconnect then skips the SDK calls.
        _comPort = comPort;

        // The port is reserved and remembered under the serial number that ConnectCore just read
        // from the instrument.
        SpectrophotometerPortRegistry.ReservePort(comPort, SerialNumber);
        SpectrophotometerPortRegistry.Remember(SerialNumber, comPort);

        ConnectTime = DateTimeOffset.Now;
        // Polling starts last, once _comPort is valid, because every poll uses it.
        StartTriggerPolling();

        RLog.Info("Spectrophotometer connected: {Model} ({Serial}) on COM{Port}",
            "CM-25cG", SerialNumber, comPort);

        return true;
    }

    /// <summary>Opens the instrument and populates the connection-dependent properties.</summary>
    /// <param name="sdk">The CM-MISDK instance, already on the SDK worker thread.</param>
    /// <param name="comPort">The serial port to open.</param>
    /// <exception cref="DeviceConnectException">
    /// The port does not answer, the instrument info cannot be read, or it is another instrument.
    /// </exception>
    private void ConnectCore(ColorManagementMISDK sdk, int comPort)
    {
        ReturnMessage result = sdk.Connect(comPort);

        if (!ErrorDefine.IsNormalCode(result.errorCode))
        {
            throw new DeviceConnectException(
                SpectrophotometerErrorCodes.E60UnableToConnect,
                $"Unable to connect to the instrument on COM{comPort} (CM-MISDK error {result.errorCode}).",
                ExceptionCategory.NotFound);
        }

        result = sdk.GetInstrumentInfo(out InstrumentInfoEx info, comPort);

        if (!ErrorDefine.IsNormalCode(result.errorCode))
        {
            // The port is closed again on each failed check, so a rejected instrument does not
            // stay open.
            sdk.DisConnect(comPort);

            throw new DeviceConnectException(
                SpectrophotometerErrorCodes.E60UnableToConnect,
                $"Unable to read the instrument info on COM{comPort} (CM-MISDK error {result.errorCode}).",
                ExceptionCategory.NotFound);
        }

        // The SDK can talk to many Konica Minolta instruments, but this family
        // only supports the CM-25cG.
        if (info.Name != "CM-25cG")
        {
            sdk.DisConnect(comPort);

            throw new DeviceConnectException(
                SpectrophotometerErrorCodes.E61UnsupportedInstrument,
                $"The instrument on COM{comPort} reports as '{info.Name}'; only the CM-25cG is supported.",
                ExceptionCategory.NotFound);
        }

        // This uses the same D8 format as discovery, so registry lookups by serial number match.
        // For example, 1234 becomes "00001234".
        string serialNumber = FormatSerialNumber(info.SerialNum);

        SerialNumber = serialNumber;
        SerialNumbers = [serialNumber];
        FirmwareVersion = info.Version;

        _waveLengthStart = info.WaveLengthStart;
        _waveLengthPitch = info.WaveLengthPitch;

        // Buffer triggered measurements on the instrument so the trigger polling loop can
        // pick up data measured with its own button. Failure is not fatal: the instrument
        // button is then simply not reported.
        result = sdk.SetTriggerMode(OnOff.On, comPort);

        if (!ErrorDefine.IsNormalCode(result.errorCode))
        {
            RLog.Warning(
                "Unable to enable the trigger mode on COM{Port} (CM-MISDK error {Code}); " +
                "measurements from the instrument button will not be received.",
                comPort, result.errorCode);
        }
    }

    /// <inheritdoc />
    public override async Task<bool> Disconnect()
    {
        await StopTriggerPolling();

        if (_comPort >= 0)
        {
            int comPort = _comPort;
            // _comPort is cleared before the SDK call, so a second Disconnect does not release or
            // close the port again.
            _comPort = -1;
            SpectrophotometerPortRegistry.ReleasePort(comPort);

            await KmMiSdk.Run(sdk =>
            {
                // Best effort: the port may already be gone.
                sdk.SetTriggerMode(OnOff.Off, comPort);
                sdk.DisConnect(comPort);
            });
        }

        return true;
    }

    /// <inheritdoc />
    public override void DeviceRemoved()
    {
        // Only cancellation is requested here; the loop ends on its next check. The port is
        // released without SDK calls.
        _triggerPollCts?.Cancel();

        if (_comPort >= 0)
        {
            SpectrophotometerPortRegistry.ReleasePort(_comPort);
        }
    }

    /// <summary>
    /// Resolves the serial port to use: an explicit <c>comPort</c> parameter wins,
    /// otherwise the last port known for this serial number, otherwise a sweep of
    /// <see cref="SpectrophotometerDeviceScanner"/>.
    /// </summary>
    /// <exception cref="DeviceConnectException">No port could be associated with the serial number.</exception>
    private async Task<int> ResolveComPort(IEnumerable<DeviceOperationParameter> parameters)
    {
        object? value = parameters.FirstOrDefault(
            parameter => parameter.Key.Equals("comPort", StringComparison.OrdinalIgnoreCase))?.Value;

        // A comPort value that does not parse as an integer is ignored, and resolution falls back
        // to the registry and then to a scan.
        if (value is not null && int.TryParse(value.ToString(), out int explicitPort))
        {
            return explicitPort;
        }

        if (SpectrophotometerPortRegistry.TryGetPort(SerialNumber, out int knownPort))
        {
            return knownPort;
        }

        IReadOnlyList<SpectrophotometerDeviceScanner.DiscoveredInstrument> discovered =
            await KmMiSdk.Run(SpectrophotometerDeviceScanner.ProbeInstruments);

        foreach (SpectrophotometerDeviceScanner.DiscoveredInstrument instrument in discovered)
        {
            // Every instrument found is remembered, not only the match, so later connects of other
            // serial numbers skip the scan.
            SpectrophotometerPortRegistry.Remember(instrument.SerialNumber, instrument.ComPort);

            // The comparison ignores case, although the serial numbers are D8-formatted digits.
            if (string.Equals(instrument.SerialNumber, SerialNumber, StringComparison.OrdinalIgnoreCase))
            {
                return instrument.ComPort;
            }
        }

        throw new DeviceConnectException(
            SpectrophotometerErrorCodes.E68DeviceNotFound,
            $"No CM-25cG with serial number '{SerialNumber}' was found on any COM port.",
            ExceptionCategory.NotFound);
    }

    /// <summary>
    /// Formats the SDK's numeric serial number as eight zero-padded digits so all
    /// discovery paths agree.
    /// </summary>
    internal static string FormatSerialNumber(int serialNum) => serialNum.ToString("D8");

    /// <inheritdoc />
    public override Task ExecuteCommand(
        string commandKey,
        IEnumerable<DeviceOperationParameter>? parameters = null)
        => throw new DeviceCommunicationException(
            SpectrophotometerErrorCodes.E67CommandNotFound,
            $"The command key \"{commandKey}\" does not exist.",
            ExceptionCategory.NotFound);

    /// <inheritdoc />
    public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands() =>
        Task.FromResult<IEnumerable<DeviceCommandDefinition>>([]);

    /// <inheritdoc />
    public override Task<(byte[] Data, string MimeType)> GetImage(
        string sourceKey,
        double? exposureTimeMilliseconds,
        double? quality = 1.0)
        => throw ImagingNotSupported();

    /// <inheritdoc />
    public override void StartImageStream(
        string sourceKey,
        double? exposureTimeMilliseconds,
        double? scaleFactor = 1.0,
        string? mimeType = null,
        double? quality = null)
        => throw ImagingNotSupported();

    /// <inheritdoc />
    public override void StopImageStream(string sourceKey)
        => throw ImagingNotSupported();

    /// <inheritdoc />
    public override void ConfigureImageStream(
        string sourceKey,
        double? exposureTimeMilliseconds,
        double? scaleFactor = null,
        string? mimeType = null,
        double? quality = null)
        => throw ImagingNotSupported();

    /// <inheritdoc />
    public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey)
        => throw ImagingNotSupported();

    /// <inheritdoc />
    /// <remarks>
    /// The CM-25cG provides no image, so streaming is unsupported. Because this is an
    /// iterator method, the exception is thrown lazily — when the stream is first
    /// enumerated, typically in a background task — rather than when the stream is
    /// requested.
    /// </remarks>
    public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(
        string sourceKey,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // The exception is created and thrown on the first MoveNextAsync call.
        throw ImagingNotSupported();

        // The yield is never reached; it only makes this a compiler-generated
        // (and therefore lazily executed) async iterator.
        yield break;
    }

    private static DeviceImageException ImagingNotSupported() => new(
        SpectrophotometerErrorCodes.E66ImagingNotSupported,
        "The CM-25cG does not provide images.",
        ExceptionCategory.NotFound);

    /// <inheritdoc />
    public override async Task<MeasurementComponent> ExecuteMeasurement(
        string measurementKey,
        IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        if (measurementKey != "measure")
        {
            throw new DeviceMeasureException(
                SpectrophotometerErrorCodes.E69MeasurementTriggerNotFound,
                $"The measurement key \"{measurementKey}\" does not exist.",
                ExceptionCategory.NotFound);
        }

        (IReadOnlyList<(Observer Observer, Illuminant Illuminant)> conditions, MeasCondMode? mode) =
            ParseMeasurementParameters(parameters);

        using CancellationTokenSource timeout =
            new(SpectrophotometerConstants.MeasurementTimeout);

        // The timeout starts before the operation is queued, so time spent waiting behind other
        // SDK work counts against the measurement timeout.
        MeasurementComponent result = SpectrophotometerMeasurementConverter.Convert(
            await KmMiSdk.Run(sdk => MeasureCore(sdk, conditions, mode, timeout.Token)));

        // Publish on the caller thread, never inside the queued SDK operation, so that
        // handlers do not hold the instrument queue.
        NotifyMeasurementPublished(result);

        return result;
    }

    /// <summary>
    /// Triggers a measurement, waits for it to complete and returns the result.
    /// </summary>
    /// <remarks>
    /// Runs on the SDK worker thread.
    /// </remarks>
    private SpectrophotometerReading MeasureCore(
        ColorManagementMISDK sdk,
        IReadOnlyList<(Observer Observer, Illuminant Illuminant)> conditions,
        MeasCondMode? mode,
        CancellationToken cancellationToken)
    {
        // With no mode given, the instrument keeps whatever measurement mode it already has.
        if (mode is { } measurementMode)
        {
            KmMiSdk.EnsureSuccess(sdk.SetMeasurementMode(measurementMode, _comPort), "SetMeasurementMode");
        }

        // Refuse to measure unless the instrument reports a valid calibration.
        CalStatus status = default;
        KmMiSdk.EnsureSuccess(sdk.GetCalibrationStatus(ref status, _comPort),
            "GetCalibrationStatus");

        // Alertable still counts as calibrated, so measuring goes on. Any other status stops the
        // measurement before the instrument is triggered.
        if (status != CalStatus.NormalExecution && status != CalStatus.Alertable)
        {
            throw new DeviceCalibrationException(
                SpectrophotometerErrorCodes.E63CalibrationRequired,
                $"The instrument requires calibration before measuring (status: {status}). " +
                $"Run the zero, white and gloss calibrations.",
                ExceptionCategory.InvalidOperation);
        }

        KmMiSdk.EnsureSuccess(sdk.PerformMeasurement(_comPort), "PerformMeasurement");

        MeasStatus measStatus = default;

        do
        {
            // The token is checked before each sleep and poll, so a timeout cancels the
            // measurement on the instrument before the exception leaves the SDK thread.
            if (cancellationToken.IsCancellationRequested)
            {
                sdk.CancelMeasurement(_comPort);

                throw new DeviceMeasureException(
                    SpectrophotometerErrorCodes.E64MeasurementTimeout,
                    $"The measurement did not complete within " +
                    $"{SpectrophotometerConstants.MeasurementTimeout.TotalSeconds:N0} s.",
                    ExceptionCategory.Timeout);
            }

            // This blocks the SDK worker thread on purpose, because MeasureCore runs inside a
            // single queued SDK operation.
            Thread.Sleep(SpectrophotometerConstants.MeasurementPollInterval);

            KmMiSdk.EnsureSuccess(sdk.PollingMeasurement(ref measStatus, _comPort),
                "PollingMeasurement");
        } while (measStatus != MeasStatus.Completion);

        SpectrophotometerReading reading = ReadLatestMeasurement(sdk, conditions);

        // One-shot readout: the data has been captured, so remove it from the instrument's
        // trigger buffer and leave the instrument ready for the next measurement.
        sdk.DeleteTriggerData(_comPort);

        return reading;
    }

    /// <summary>
    /// Reads colorimetric data for all requested conditions together with the spectral
    /// data and the gloss value.
    /// </summary>
    /// <param name="sdk">The CM-MISDK instance, already on the SDK worker thread.</param>
    /// <param name="requestedConditions">
    /// Conditions to report, or <see langword="null"/> to report whatever the instrument
    /// currently has configured on its displays.
    /// </param>
    private SpectrophotometerReading ReadLatestMeasurement(
        ColorManagementMISDK sdk,
        IReadOnlyList<(Observer Observer, Illuminant Illuminant)>? requestedConditions = null)
    {
        // Remember what the instrument currently displays so it can be put back after
        // the requested conditions have been read out.
        (Observer Observer, Illuminant Illuminant)? previousSlot1 = null;
        // Slot 0 is the instrument's first display; its current pair is saved so it can be
        // restored once the requested conditions have been read.
        Observer originalObserver = default;
        Illuminant originalIlluminant = default;
        ReturnMessage current =
            sdk.GetObserverAndIlluminant(0, ref originalObserver,
                ref originalIlluminant, _comPort);

        if (ErrorDefine.IsNormalCode(current.errorCode))
        {
            previousSlot1 = (originalObserver, originalIlluminant);
        }

        // Duplicate requested pairs are collapsed, so "D65/10,D65/10" is read only once. An empty
        // or null list falls back to the instrument's own displays.
        List<(Observer, Illuminant)> conditions = requestedConditions is { Count: > 0 }
            ? requestedConditions.Distinct().ToList()
            : InstrumentConditions(sdk, previousSlot1);

        (Observer, Illuminant)? activeSlot1 = previousSlot1;

        List<SpectrophotometerConditionReading> readings = [];

        foreach ((Observer observer, Illuminant illuminant) in conditions)
        {
            // The condition is switched only when it differs from what slot 0 already holds, so a
            // request matching the display needs no write and no later restore.
            if (activeSlot1 != (observer, illuminant))
            {
                KmMiSdk.EnsureSuccess(
                    sdk.SetObserverAndIlluminant(0, observer, illuminant,
                        _comPort),
                    "SetObserverAndIlluminant");

                activeSlot1 = (observer, illuminant);
            }

            Dictionary<ColorSpace, List<double>> colorValues = [];

            foreach (ColorSpace color in new[]
                     {
                         ColorSpace.XYZ, ColorSpace.LAB, ColorSpace.LCH,
                         ColorSpace.XxYy, ColorSpace.WA
                     })
            {
                MeasDataColor measDataColor = new() { color = color };

                if (!ErrorDefine.IsNormalCode(
                        sdk.ReadAllLatestData(measDataColor, _comPort).errorCode))
                {
                    // A colour space the instrument cannot supply, for example in gloss-only mode,
                    // is skipped so the other spaces are still reported.
                    continue;
                }

                Dictionary<MeasDataType, List<double>>? data = measDataColor.data;

                // Reflectance is preferred and transmittance is the fallback. A colour space with
                // neither is left out of the result instead of failing the whole reading.
                if (data is not null &&
                    (data.TryGetValue(MeasDataType.Reflectance, out List<double>? reflectance) ||
                     data.TryGetValue(MeasDataType.Transmittance, out reflectance)))
                {
                    colorValues[color] = reflectance;
                }
            }

            readings.Add(new SpectrophotometerConditionReading
            {
                Condition = SpectrophotometerConditionMaps.ConditionKey(illuminant, observer),
                ColorValues = colorValues
            });
        }

        // Leave the instrument exactly as configured before the measurement.
        if (previousSlot1 is { } restore && activeSlot1 != restore)
        {
            // A failed restore is logged, not thrown, because the readings are already captured
            // and the measurement itself succeeded.
            ReturnMessage restored =
                sdk.SetObserverAndIlluminant(0, restore.Observer,
                    restore.Illuminant, _comPort);

            if (!ErrorDefine.IsNormalCode(restored.errorCode))
            {
                RLog.Warning("Restoring the instrument condition to {Condition} failed with error code {Code}.",
                    SpectrophotometerConditionMaps.ConditionKey(restore.Illuminant, restore.Observer),
                    restored.errorCode);
            }
        }

        List<double>? spectral = null;
        double? specular = null;
        // The SDK fills this dictionary through the ref argument. It is only read after a normal
        // return code.
        Dictionary<MeasDataType, List<double>> measData = null!;

        if (ErrorDefine.IsNormalCode(
                sdk.ReadAllLatestData(ref measData, _comPort).errorCode))
        {
            // Spectral data is taken from reflectance only. An empty list is reported as no
            // spectrum rather than as zero points.
            if (measData.TryGetValue(MeasDataType.Reflectance, out List<double>? spectralData) &&
                spectralData.Count > 0)
            {
                spectral = spectralData;
            }

            if (measData.TryGetValue(MeasDataType.SpecularGloss_Value, out List<double>? glossValue) &&
                glossValue.Count > 0)
            {
                // Only the first value is reported as gloss, and an empty list leaves gloss null.
                specular = glossValue[0];
            }
        }

        return new SpectrophotometerReading
        {
            Conditions = readings,
            Spectral = spectral,
            Gloss = specular,
            WaveLengthStart = _waveLengthStart,
            WaveLengthPitch = _waveLengthPitch,
            Timestamp = DateTimeOffset.Now
        };
    }

    /// <summary>
    /// The instrument's own two displays as observer/illuminant pairs.
    /// </summary>
    private List<(Observer, Illuminant)> InstrumentConditions(
        ColorManagementMISDK sdk,
        (Observer Observer, Illuminant Illuminant)? slot1)
    {
        List<(Observer, Illuminant)> conditions = [];

        if (slot1 is { } first)
        {
            conditions.Add(first);
        }

        Observer observer = default;
        Illuminant illuminant = default;
        ReturnMessage second =
            sdk.GetObserverAndIlluminant(1, ref observer,
                ref illuminant, _comPort);

        // An undefined illuminant on the second display, or a pair equal to the first display,
        // adds no extra condition. With both reads failing, the list is empty.
        if (ErrorDefine.IsNormalCode(second.errorCode) &&
            illuminant != Illuminant.Undefined &&
            !conditions.Contains((observer, illuminant)))
        {
            conditions.Add((observer, illuminant));
        }

        return conditions;
    }

    /// <summary>
    /// Reads the <c>conditions</c>, <c>illuminant</c>, <c>observer</c> and
    /// <c>measurementMode</c> execute-measurement parameters.
    /// </summary>
    /// <remarks>
    /// A profile relays its fixed parameters exactly like caller parameters, so profile
    /// selection and explicit condition lists follow the same path.
    /// </remarks>
    internal static (IReadOnlyList<(Observer Observer, Illuminant Illuminant)> Conditions,
        MeasCondMode? Mode) ParseMeasurementParameters(
            IEnumerable<DeviceOperationParameter>? parameters)
    {
        List<(Observer, Illuminant)> conditions = [];
        Illuminant? standaloneIlluminant = null;
        Observer? standaloneObserver = null;
        MeasCondMode? mode = null;

        // A null parameter list is treated as empty. Blank values are skipped, so an empty
        // "conditions" means the instrument's defaults.
        foreach (DeviceOperationParameter parameter in parameters ?? [])
        {
            string? value = parameter.Value?.ToString();

            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Keys are matched case-sensitively, and unknown keys are ignored.
            switch (parameter.Key)
            {
                case "conditions":
                    // Entries are trimmed and empty ones dropped, so "D65/10, ,F11/10" gives two
                    // conditions. Any invalid entry rejects the whole request.
                    foreach (string condition in value.Split(
                                 ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        if (!SpectrophotometerConditionMaps.TryParseCondition(condition, out (Observer, Illuminant) parsed))
                        {
                            throw new DeviceMeasureException(
                                SpectrophotometerErrorCodes.E70InvalidCondition,
                                $"The condition \"{condition}\" is not valid. " +
                                "Use \"<illuminant>/<observer>\" pairs such as \"D65/10\" or \"F11/2\".",
                                ExceptionCategory.Validation);
                        }

                        conditions.Add(parsed);
                    }

                    break;

                case "illuminant":
                    if (!SpectrophotometerConditionMaps.TryParseIlluminant(value, out Illuminant illuminant))
                    {
                        throw new DeviceMeasureException(
                            SpectrophotometerErrorCodes.E70InvalidCondition,
                            $"The illuminant \"{value}\" is not valid. Use names such as \"D65\", \"A\" or \"F11\".",
                            ExceptionCategory.Validation);
                    }

                    standaloneIlluminant = illuminant;
                    break;

                case "observer":
                    if (!SpectrophotometerConditionMaps.TryParseObserver(value, out Observer observer))
                    {
                        throw new DeviceMeasureException(
                            SpectrophotometerErrorCodes.E70InvalidCondition,
                            $"The observer \"{value}\" is not valid. Use \"2\" or \"10\".",
                            ExceptionCategory.Validation);
                    }

                    standaloneObserver = observer;
                    break;

                case "measurementMode":
                    if (!SpectrophotometerConditionMaps.TryParseMeasurementMode(value, out MeasCondMode measMode))
                    {
                        throw new DeviceMeasureException(
                            SpectrophotometerErrorCodes.E70InvalidCondition,
                            $"The measurement mode \"{value}\" is not valid.",
                            ExceptionCategory.Validation);
                    }

                    mode = measMode;
                    break;
            }
        }

        // A standalone illuminant/observer pair is accepted as a single condition.
        if (conditions.Count == 0 && standaloneIlluminant is { } lightSource)
        {
            if (standaloneObserver is { } observer)
            {
                conditions.Add((observer, lightSource));
            }
        }

        return (conditions, mode);
    }

    // -- Measurement profiles ------------------------------------------------

    /// <inheritdoc />
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers() =>
        Task.FromResult<IEnumerable<DeviceCommandDefinition>>(
        [
            new DeviceCommandDefinition
            {
                Identifier = "measure",
                Title = "Measure",
                Category = "measure",
                Parameters =
                {
                    new DeviceOperationParameterDefinition
                    {
                        Key = "conditions",
                        Type = DeviceOperationParameterTypes.String,
                        Description = "Comma-separated illuminant/observer conditions for the " +
                                      "colorimetric values, e.g. \"D65/10,F11/10\". Illuminants: " +
                                      "A, C, D50, D65, ID50, ID65, F2, F6, F7, F8, F10, F11, F12; " +
                                      "observers: 2 or 10. Default: the conditions configured on " +
                                      "the instrument."
                    },
                    new DeviceOperationParameterDefinition
                    {
                        Key = "measurementMode",
                        Type = DeviceOperationParameterTypes.String,
                        Description = "colorAndGloss, colorOnly or glossOnly. Default: the " +
                                      "instrument's current setting."
                    }
                }
            }
        ]);

    /// <inheritdoc />
    public override Task<IEnumerable<MeasurementProfile>> GetMeasurementProfiles() =>
        Task.FromResult<IEnumerable<MeasurementProfile>>(
        [
            ConditionProfile("color-gloss-d65-10", "Color + Gloss (D65 / 10°)", "D65/10"),
            ConditionProfile("color-gloss-d65-2", "Color + Gloss (D65 / 2°)", "D65/2"),
            ConditionProfile("color-gloss-a-10", "Color + Gloss (A / 10°)", "A/10"),
            ConditionProfile("color-gloss-c-2", "Color + Gloss (C / 2°)", "C/2"),
            ConditionProfile("color-gloss-d65-f11-10", "Color + Gloss (D65 + F11 / 10°)", "D65/10,F11/10")
        ]);

    /// <summary>
    /// Each profile also forces colorAndGloss mode, so a profile measurement changes the
    /// instrument's mode setting.
    /// </summary>
    private static MeasurementProfile ConditionProfile(string identifier, string title, string conditions) =>
        new()
        {
            Identifier = identifier,
            Title = title,
            Parameters =
            [
                new DeviceOperationParameter { Key = "conditions", Value = conditions },
                new DeviceOperationParameter { Key = "measurementMode", Value = "colorAndGloss" }
            ]
        };

    // -- Trigger polling -- hardware measurements ----------------------------

    /// <summary>
    /// Starts the background loop that detects hardware triggers.
    /// </summary>
    /// <remarks>
    /// A dedicated Task.Run keeps the polling loop off the SDK work queue; every
    /// individual poll is still queued through <see cref="KmMiSdk"/> for exclusive access.
    /// </remarks>
    private void StartTriggerPolling()
    {
        _triggerPollCts = new CancellationTokenSource();
        CancellationToken token = _triggerPollCts.Token;

        // CancellationToken.None is passed so the task always starts. Cancellation is seen inside
        // the loop through the token.
        _triggerPollTask = Task.Run(() => PollTriggerLoop(token), CancellationToken.None);
    }

    private async Task StopTriggerPolling()
    {
        if (_triggerPollCts is null)
        {
            return;
        }

        // Cancel first, then await the loop, so no poll is still queued when the port is
        // disconnected.
        await _triggerPollCts.CancelAsync();

        if (_triggerPollTask is not null)
        {
            try
            {
                await _triggerPollTask;
            }
            catch (OperationCanceledException)
            {
                // Expected: the loop was cancelled while it was sleeping or polling.
            }
        }

        // The source is disposed only after the loop has finished using its token.
        _triggerPollCts.Dispose();
        _triggerPollCts = null;
        _triggerPollTask = null;
    }

    private async Task PollTriggerLoop(CancellationToken cancellationToken)
    {
        int consecutiveFailures = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first poll happens one interval after connect, and
                // cancellation during the delay ends the loop through the
                // OperationCanceledException handler.
                await Task.Delay(SpectrophotometerConstants.TriggerPollInterval, cancellationToken);

                SpectrophotometerReading? reading =
                    await KmMiSdk.Run(sdk => ReadTriggeredDataIfAvailable(sdk));

                // Any successful poll resets the count, so only three failures in a row report a
                // disconnect.
                consecutiveFailures = 0;

                if (reading is not null)
                {
                    // Publishing happens outside KmMiSdk.Run, so handlers do not hold the SDK
                    // queue.
                    NotifyMeasurementPublished(
                        SpectrophotometerMeasurementConverter.Convert(reading));
                }
            }
            catch (OperationCanceledException)
            {
                break; // Normal shutdown.
            }
            catch (Exception exception)
            {
                consecutiveFailures++;

                RLog.Warning(exception, "Spectrophotometer trigger poll failed ({Count}/{Limit}).",
                    consecutiveFailures, 3);

                // After three consecutive failures the loop stops and reports the device as
                // disconnected. Occasional errors are only logged.
                if (consecutiveFailures >= 3)
                {
                    // Report the disconnection instead of polling a dead port forever.
                    RLog.Error("Spectrophotometer on COM{Port} is no longer reachable, " +
                               "reporting it as disconnected.", _comPort);

                    NotifyDeviceDisconnected();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Checks the instrument's trigger buffer and, when data is present, reads it out
    /// into a <see cref="SpectrophotometerReading"/> and deletes it from the instrument.
    /// </summary>
    private SpectrophotometerReading? ReadTriggeredDataIfAvailable(ColorManagementMISDK sdk)
    {
        IsThereData hasData = default;
        ReturnMessage result = sdk.IsThereTriggerData(ref hasData, _comPort);

        if (!ErrorDefine.IsNormalCode(result.errorCode))
        {
            throw new DeviceCommunicationException(
                SpectrophotometerErrorCodes.E62SdkError,
                $"IsThereTriggerData failed with error code {result.errorCode}.",
                ExceptionCategory.Device);
        }

        // Anything other than Data means nothing is buffered, so the poll returns without reading
        // or deleting.
        if (hasData != IsThereData.Data)
        {
            return null;
        }

        // Trigger reads carry no per-call condition, so whatever the instrument's own
        // displays show is reported. A failed read is caught by the polling loop and
        // counted towards the disconnect threshold.
        SpectrophotometerReading reading = ReadLatestMeasurement(sdk);

        // One-shot readout: the data has been captured above. Removing it lets the
        // instrument buffer the next one.
        sdk.DeleteTriggerData(_comPort);

        return reading;
    }
}
