using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.DataVault.Entities.Base.Helpers;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Converters;
using Jalsavo.Sdk.Devices.Aesthetix.Business.DTOs;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Errors;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Helpers;
using Jalsavo.Sdk.Devices.Aesthetix.Models;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

/// <summary>
/// The Aesthetix device driver.
/// </summary>
// All Hungarian notation rules are ignored because class names will not be changed.
[SuppressMessage("ReSharper", "IdentifierTypo", Justification = "Changing class names is currently not possible because of reasons.")]
public sealed class AesthetixDevice : ConnectedDevice
{
    /// <summary>
    /// Taken from AesthetixKernelCommunications.Instance in the constructor, so every device object
    /// shares one communication object and the same reply flags.
    /// </summary>
    public readonly AesthetixKernelCommunications KernelCommunications;

    /// <summary>
    /// Serial-number prefix that RequiresLicence compares case-insensitively to lift the licence
    /// requirement for the Surface Brilliance module.
    /// </summary>
    private const string PaxSerialNumberPrefix = "PAX";

    /// <summary>
    /// Exposure in milliseconds sent by SendExposureSettings; it keeps the last value given to
    /// StartImageStream or ConfigureImageStream, so 50 ms applies only until one of them supplies a
    /// value.
    /// </summary>
    private double _storedExposureTime = 50; // Default value
    /// <summary>
    /// Normalized key of the source whose live view is running; StopImageStream,
    /// ConfigureImageStream, GetImageStreamSnapshot and StreamImages compare against it
    /// case-insensitively and refuse other keys, and StopImageStream clears it.
    /// </summary>
    private string _storedSourceKey = "";
    /// <summary>
    /// Scale passed to KernelCommunications.GetImage, kept within 0.1 to 1.0 by Math.Clamp wherever
    /// it is assigned.
    /// </summary>
    private double _storedScaleFactor = 1.0; // Full resolution by default
    /// <summary>
    /// Output MIME type passed to KernelCommunications.GetImage; only overwritten by a non-empty
    /// value.
    /// </summary>
    private string _storedMimeType = "image/png"; // Default format
    /// <summary>
    /// Quality passed to KernelCommunications.GetImage; stored as given, without a range check.
    /// </summary>
    private double _storedQuality = 0.85; // Default quality

    /// <summary>
    /// Maps a calibration key to one or more kernel calibration subtypes and runs them in turn
    /// through RunCalibration, which throws on error, failure or timeout; when nothing throws, the
    /// result is CalibrationResult.Empty. The keys match the identifiers offered by
    /// GetCalibrations.
    /// </summary>
    public override async Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        switch (calibrationKey)
        {
            // On any device class other than aesthetix this key sends nothing and still returns an
            // empty result.
            case "white":
                if (DeviceClass == "aesthetix")
                {
                    await RunCalibration(AesthetixKernelCommunications.SUBTYPE.WHITE, parameters ?? []);
                }
                break;

            // The START step runs for every device class, so an aido device gets only this step;
            // the ASPEC step follows only on aesthetix, and only if START did not throw.
            case "black":
                await RunCalibration(AesthetixKernelCommunications.SUBTYPE.START, parameters ?? []);
                if (DeviceClass == "aesthetix")
                {
                    await RunCalibration(AesthetixKernelCommunications.SUBTYPE.ASPEC, parameters ?? []);
                }
                break;

            // The height key is sent to the kernel as the RESET subtype.
            case "height":
                if (DeviceClass == "aesthetix")
                {
                    await RunCalibration(AesthetixKernelCommunications.SUBTYPE.RESET, parameters ?? []);
                }
                break;

            case "ledFactor":
                if (DeviceClass == "aesthetix")
                {
                    // GetCalibrations defines no parameters for this key; the measured factor is
                    // not returned by the calibration, so it is read back from freshly requested
                    // settings.
                    await RunCalibration(AesthetixKernelCommunications.SUBTYPE.LED_FACTOR, parameters ?? []);

                    // Request a settings refresh so the stored factor is picked up via the device property.
                    await RefreshDeviceSettings();

                    // If the refresh timed out this logs the previously known factor, or 0 when no
                    // settings have arrived at all.
                    RLog.Info("LED conversion factor calibration stored {factor} for {serialNumber}.",
                        KernelCommunications.AesthetixDeviceSettings?.LedConversionFactor80Ma ?? 0,
                        SerialNumber ?? "-");
                }
                break;

            default:
                // Any key other than the four above throws E28 as a validation error before
                // anything is sent.
                throw new DeviceCalibrationException((AesthetixErrorCodes.E28CalibrationNotFound),
                    $"The calibration key \"{calibrationKey}\" does not exist.",
                    ExceptionCategory.Validation);
        }
        return CalibrationResult.Empty;
    }

    /// <summary>
    /// Runs one calibration handshake: an optional parameter upload, the start command, then a poll
    /// of up to 60 s for CalibrationFinished. An error raised through the CommunicationError event
    /// is captured by a local handler and rethrown after each send and after the wait, so the
    /// caller receives the original exception object.
    /// </summary>
    private async Task RunCalibration(AesthetixKernelCommunications.SUBTYPE calibrationType, IEnumerable<DeviceOperationParameter> parameters)
    {
        Exception? communicationException = null;
        // Records the latest error raised on the shared kernel object while this calibration runs;
        // it is attached only between the subscription below and the finally block.
        void OnCommunicationError(object? sender, Exception exception) => communicationException = exception;

        // DTO and protocol values don't match, this dict provide a link between both
        var targetKeyMap = new Dictionary<string, string>
        {
            { "reflectance", "radiance_factor" },
            { "gloss", "gloss_cal_target" },
            { "visualContrast", "visual_contrast_cal_target" },
            { "height", "height_cal_target" }
        };

        // Values given as a fraction where the unit is % are sent as percent
        var baseDecimalDict = new Dictionary<string, decimal>
        {
            { "reflectance", 100.0m }, { "gloss", 1.0m },
            { "visualContrast", 100.0m }, { "height", 1.0m }
        };

        // An ExpandoObject lets the protocol key names become property names in the serialized
        // BSON document; calibrationDict is the same object viewed as a dictionary.
        dynamic calibrationParameters = new System.Dynamic.ExpandoObject();
        var calibrationDict = (IDictionary<string, object>)calibrationParameters;

        foreach (var param in parameters)
        {
            // Keys missing from targetKeyMap are skipped without a warning, so they never reach
            // the instrument.
            if (!targetKeyMap.TryGetValue(param.Key, out var targetKey))
            {
                continue;
            }

            var baseDecimal = baseDecimalDict.GetValueOrDefault(param.Key, 1.0m);
            // Example: reflectance 0.42 times 100 gives 42, sent as radiance_factor; gloss 95
            // times 1 stays 95. Convert.ToDecimal throws for a value it cannot convert, before
            // anything is sent, and a repeated key overwrites the earlier value.
            decimal baseValue = Convert.ToDecimal(param.Value) * baseDecimal;

            calibrationDict[targetKey] = baseValue;
        }

        // 0. Encode the calibration values
        var calibrationDataStream = new MemoryStream();
        // Declared with await using, so the writer is disposed when the method returns, after all
        // sends.
        await using var calibrationParametersBson = new BsonDataWriter(calibrationDataStream);
        var calibrationSerializer = new JsonSerializer();
        // The document is serialized even when no parameter mapped, but it is only sent if
        // calibrationDict has entries.
        calibrationSerializer.Serialize(calibrationParametersBson, calibrationParameters);

        // 1. Send calibration values
        KernelCommunications.CommunicationError += OnCommunicationError;
        try
        {
            // With no mapped parameters no PARAMETERS message goes out and only the calibration
            // command below is sent.
            if (calibrationDict.Count > 0)
            {
                KernelCommunications.SendData(
                    AesthetixKernelCommunications.COMMAND.CALIBRATION_REQUEST,
                    AesthetixKernelCommunications.SUBTYPE.PARAMETERS,
                    calibrationDataStream.ToArray());

                // If the error event fired during the upload, the exception is rethrown here and
                // the calibration command is never sent.
                if (communicationException != null)
                {
                    throw communicationException;
                }
            }

            // 2. Send calibration initialization command
            KernelCommunications.CalibrationFailed = false;
            // Both flags are cleared before the start command so a result left from an earlier
            // calibration cannot end the wait below.
            KernelCommunications.CalibrationFinished = false;
            // The payload is empty; the kind of calibration is carried only by the subtype.
            KernelCommunications.SendData(
                AesthetixKernelCommunications.COMMAND.CALIBRATION_REQUEST,
                calibrationType,
                "");

            if (communicationException != null)
            {
                throw communicationException;
            }

            // 3. Wait for the flag to become true
            var calibrationSuccessful = await WaitForFlagAsync(() => KernelCommunications.CalibrationFinished || communicationException != null,
                TimeSpan.FromMilliseconds(60000));

            // A communication error takes precedence over the timeout and failure checks, since
            // the wait also ends as soon as one is recorded.
            if (communicationException != null)
            {
                throw communicationException;
            }

            // False means 60000 ms passed with neither the finished flag nor an error.
            if (!calibrationSuccessful)
            {
                var calibrationTimeoutException = new DeviceCalibrationException(
                    AesthetixErrorCodes.E29CalibrationTimeout,
                    "The calibration failed due to a timeout after 60000 ms.",
                    ExceptionCategory.Time);
                
                RLog.Error($"Calibration timeout E29 occurred. Disconnecting from the device...");
                // The base class is told the device is gone before the exception propagates, so
                // callers see both the disconnect and the E29 error.
                NotifyDeviceDisconnected();

                throw calibrationTimeoutException;
            }

            // Checked only once the finished flag is set, so a failed calibration is one that
            // finished with CalibrationFailed set; it throws E66 without disconnecting.
            if (KernelCommunications.CalibrationFailed)
            {
                throw new DeviceCalibrationException(
                    AesthetixErrorCodes.E66CalibrationFailed,
                    "The instrument reported the calibration failed. Check that the correct calibration standard is on the port, allow the instrument to warm up, and retry. See the instrument log for detail.",
                    ExceptionCategory.Device);
            }
        }
        finally
        {
            // Removing the local handler in finally keeps handlers from piling up on the shared
            // singleton across calibrations, whether the run succeeded or threw.
            KernelCommunications.CommunicationError -= OnCommunicationError;
        }
    }

    /// <summary>
    /// Asks the instrument for its full status and waits up to 5 s for KernelCommunications to
    /// replace its settings object.
    /// </summary>
    private async Task RefreshDeviceSettings()
    {
        var previousSettings = KernelCommunications.AesthetixDeviceSettings;

        KernelCommunications.SendData(
            AesthetixKernelCommunications.COMMAND.SETTINGS_REQUEST,
            AesthetixKernelCommunications.SUBTYPE.FULL_STATUS,
            "");

        // The check is a reference comparison, so any new object counts as fresh even if its
        // values are equal; if none arrives in time the method returns without error and the old
        // settings, possibly null, stay in place.
        await WaitForFlagAsync(() => !ReferenceEquals(KernelCommunications.AesthetixDeviceSettings, previousSettings),
            TimeSpan.FromMilliseconds(5000));
    }

    /// <summary>
    /// The LED conversion factor measured at the 80 mA drive level, as reported by the
    /// instrument. 0 means no factor has been measured - the firmware table value is in use.
    /// </summary>
    public double LedConversionFactor80Ma => KernelCommunications.AesthetixDeviceSettings?.LedConversionFactor80Ma ?? 0;

    /// <summary>
    /// Binds to the shared kernel object, stores the lifecycle in a static property of the kernel
    /// class rather than on this instance, and subscribes three handlers that DeviceRemoved removes
    /// again. Identity fields are copied once from whatever the singleton holds at construction and
    /// are not updated by later settings refreshes.
    /// </summary>
    public AesthetixDevice(ILifecycle lifecycle)
    {
        KernelCommunications = AesthetixKernelCommunications.Instance;
        AesthetixKernelCommunications.Lifecycle = lifecycle;

        KernelCommunications.KernelStarting += KernelCommunicationsOnKernelStarting;
        KernelCommunications.KernelStopped += KernelCommunicationsOnKernelStopped;
        KernelCommunications.CommunicationError += KernelCommunicationsOnCommunicationError;

        // A HashSet collapses duplicates; example: a current serial A1 plus the settings list [A1,
        // B2] gives the set {A1, B2}.
        var distinctSerialNumbers = new HashSet<string>();

        if (KernelCommunications.SerialNumber is not null)
        {
            // SerialNumber is only assigned when the kernel already knows one; RequiresLicence
            // later reads it.
            SerialNumber = KernelCommunications.SerialNumber;
            distinctSerialNumbers.Add(SerialNumber);
        }

        foreach (var serialNumber in KernelCommunications.AesthetixDeviceSettings?.SerialNumbers ?? [])
        {
            distinctSerialNumbers.Add(serialNumber);
        }

        SerialNumbers = distinctSerialNumbers;
        // Hardware id and firmware and software versions come from the settings present now and
        // stay null if none have arrived yet.
        HardwareId = KernelCommunications.AesthetixDeviceSettings?.HardwareIdentifier;
        HardwareVersion = null;
        FirmwareVersion = KernelCommunications.AesthetixDeviceSettings?.FirmwareVersion;
        SoftwareVersion = KernelCommunications.AesthetixDeviceSettings?.SoftwareVersion;
    }

    /// <summary>
    /// Unsubscribes the three handlers added in the constructor; while they stay attached the
    /// singleton keeps this object reachable and keeps calling NotifyDeviceDisconnected on it.
    /// </summary>
    public override void DeviceRemoved()
    {
        KernelCommunications.KernelStarting -= KernelCommunicationsOnKernelStarting;
        KernelCommunications.KernelStopped -= KernelCommunicationsOnKernelStopped;
        KernelCommunications.CommunicationError -= KernelCommunicationsOnCommunicationError;
    }

    /// <summary>
    /// A kernel that stops and one that starts are both reported to the base class as a disconnect.
    /// </summary>
    private void KernelCommunicationsOnKernelStopped(object? sender, EventArgs e)
    {
        NotifyDeviceDisconnected();
    }

    private void KernelCommunicationsOnKernelStarting(object? sender, EventArgs e)
    {
        NotifyDeviceDisconnected();
    }

    /// <summary>
    /// Reacts only to a DeviceCommunicationException carrying error E38 and disconnects; every
    /// other error is left to the temporary handlers in RunCalibration and ExecuteMeasurement,
    /// which record all errors.
    /// </summary>
    private void KernelCommunicationsOnCommunicationError(object? sender, Exception exception)
    {
        if (exception is not DeviceCommunicationException customException)
        {
            return;
        }

        // ErrorCode holds a plain number, so E38 is reduced to its number with ExtractErrorNumber
        // before comparing.
        if (customException.ErrorCode != AesthetixErrorCodes.E38UnableToCommunicateWithHardware.ExtractErrorNumber())
        {
            return;
        }

        RLog.Error("Device communication error E38 occurred. Disconnecting from the device...");
        NotifyDeviceDisconnected();
    }

    /// <summary>
    /// Sends nothing and reports success; the parameters are not read.
    /// </summary>
    public override Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
    {
        return Task.FromResult(true);
    }

    public override Task<bool> Disconnect()
    {
        return Task.FromResult(true);
    }
    
    /// <summary>
    /// Polls flagFunc every pollIntervalMs until it returns true (result true) or the stopwatch
    /// passes the timeout (result false). Example: 5000 ms at the default 10 ms allows about 500
    /// checks, fewer in practice since each Task.Delay can last longer than asked; the flag is not
    /// checked again after the final delay.
    /// </summary>
    private static async Task<bool> WaitForFlagAsync(Func<bool> flagFunc, TimeSpan timeout, int pollIntervalMs = 10)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            if (flagFunc())
            {
                return true;
            }
            await Task.Delay(pollIntervalMs);
        }
        return false;
    }

    /// <summary>
    /// Runs one of the commands listed by GetCommands by serializing a payload to BSON and sending
    /// it as a CALIBRATION_REQUEST; it does not wait for any reply. An unknown key matches no case
    /// and only reaches the console line at the end.
    /// </summary>
    public override async Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // Materialized once because it is searched more than once; stays null when no parameters
        // were passed.
        var parameterList = parameters?.ToList();

        switch (commandKey)
        {
            case "updateCalibrationValues":
            {
                // Start from the values currently in effect and overlay only the supplied ones, so a partial update doesn't reset
                // the others to their defaults.
                var current = KernelCommunications.AesthetixDeviceSettings;
                // Without cached settings there are no base values to merge onto, so a refresh is
                // requested first and E38 is thrown if settings still have not arrived.
                if (current is null)
                {
                    await RefreshDeviceSettings();
                    current = KernelCommunications.AesthetixDeviceSettings
                        ?? throw new DeviceCommunicationException(AesthetixErrorCodes.E38UnableToCommunicateWithHardware,
                            "The instrument has not delivered its device settings. Please check the connection and retry.",
                            ExceptionCategory.Device);
                }
                // The constructor argument order is gloss, visual contrast, radiance factor,
                // height, matching the four merged values read back below as Gloss,
                // VisualContrast, RadianceFactor and Height.
                var merged = AesthetixCalibrationTargets.Apply(
                    parameterList,
                    new AesthetixCalibrationTargets(
                        current.GlossCalTarget,
                        current.VisualContrastCalTarget,
                        current.RadianceFactor,
                        current.HeightCalTarget));

                // Unrecognized keys only produce a warning; the command still goes out with the
                // merged values.
                var unusedKeys = AesthetixCalibrationTargets.UnusedKeys(parameterList);
                if (unusedKeys is { Count: > 0 })
                {
                    RLog.Warning("updateCalibrationValues ignored parameters it does not know: {keys}.", string.Join(", ", unusedKeys));
                }

                // Keep the merged values on the device state as well, so a later updateCalibrationValues call that omits some of
                // them falls back to these.
                current.GlossCalTarget = merged.Gloss;
                current.VisualContrastCalTarget = merged.VisualContrast;
                current.RadianceFactor = merged.RadianceFactor;
                current.HeightCalTarget = merged.Height;

                // The payload is built from the settings object, which now holds the merged
                // values; unlike RunCalibration no percent scaling is applied, so values are sent
                // as given.
                var calibrationData = new CalibrationJsonData
                {
                    GlossCalibrationTarget = current.GlossCalTarget,
                    VisualContrastCalibrationTarget = current.VisualContrastCalTarget,
                    RadianceFactor = current.RadianceFactor,
                    HeightCalibrationTarget = current.HeightCalTarget,
                };

                // 0. Encode the calibration data
                var ms = new MemoryStream();
                // Sent under the same PARAMETERS subtype as the upload step in RunCalibration, but
                // no calibration is started afterwards.
                await using var bw = new BsonDataWriter(ms);
                var serializer = new JsonSerializer();
                serializer.Serialize(bw, calibrationData);

                // 1. Send calibration values
                KernelCommunications.SendData(
                    AesthetixKernelCommunications.COMMAND.CALIBRATION_REQUEST,
                    AesthetixKernelCommunications.SUBTYPE.PARAMETERS,
                    ms.ToArray());

                break;
            }
            case "linearize":
            {
                // Either array is null when its parameter is missing or of a shape
                // ParseDoubleArray does not accept; the payload is still serialized and sent with
                // the null field.
                double[]? assignedValues = ParseDoubleArray(parameterList?.FirstOrDefault(p=>p.Key == "glossAssignedValues")?.Value);
                double[]? measuredValues = ParseDoubleArray(parameterList?.FirstOrDefault(p=>p.Key == "glossMeasuredValues")?.Value);

                var calibrationData = new LinearizationCurveJsonData
                {
                    GlossAssignedValues = assignedValues,
                    GlossMeasuredValues = measuredValues,
                };

                // 0. Encode the calibration data
                var ms = new MemoryStream();
                await using var bw = new BsonDataWriter(ms);
                var serializer = new JsonSerializer();
                serializer.Serialize(bw, calibrationData);

                // 1. Send calibration values
                KernelCommunications.SendData(
                    AesthetixKernelCommunications.COMMAND.CALIBRATION_REQUEST,
                    AesthetixKernelCommunications.SUBTYPE.CURVE,
                    ms.ToArray());

                break;
            }
        }
        
        // Writes every command to standard output, unknown keys included, with only the parameter
        // values joined by commas.
        Console.WriteLine($"AesthetixDevice.Command {commandKey}, " + string.Join(", ", parameters?.Select(parameter => parameter.Value) ?? []));
    }
    
    private static double[]? ParseDoubleArray(object? value)
    {
        if (value is double[] arr)
        {
            return arr;
        }
        if (value is List<object> list)
        {
            return list.Select(Convert.ToDouble).ToArray();
        }
        if (value is object[] objArr)
        {
            return objArr.Select(Convert.ToDouble).ToArray();
        }
        // In a JSON array, numbers and numeric strings are kept and other items are dropped
        // without error; example: [1.5, "2", true, null] gives [1.5, 2].
        if (value is JsonElement jsonValue && jsonValue.ValueKind == JsonValueKind.Array)
        {
            var values = new List<double>();

            foreach (var item in jsonValue.EnumerateArray())
            {
                switch (item.ValueKind)
                {
                    case JsonValueKind.Number when item.TryGetDouble(out var number):
                        values.Add(number);
                        break;

                    // double.TryParse here uses the current culture, so the decimal separator it
                    // accepts in a string depends on the machine's culture settings.
                    case JsonValueKind.String when double.TryParse(item.GetString(), out var number):
                        values.Add(number);
                        break;
                }
            }

            return values.ToArray();
        }
        
        return null;
    }

    /// <summary>
    /// Static definitions; the identifiers are the keys ExecuteCommand switches on, and the
    /// linearize parameter keys are the ones it looks up.
    /// </summary>
    public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands()
    {
        var deviceCommands = new List<DeviceCommandDefinition>
        {
            new ()
            {
                Identifier = "updateCalibrationValues", Title = "Update Calibration Values", Category = "calibration",
                Parameters =
                [
                    new DeviceOperationParameterDefinition
                    {
                        Key = "glossCalibrationTarget",
                        Type = DeviceOperationParameterTypes.Double,
                        Description ="Specify what gloss calibration target is used.",
                    },
                    new DeviceOperationParameterDefinition
                    {
                        Key = "visualContrastCalibrationTarget",
                        Type = DeviceOperationParameterTypes.Double,
                        Description ="Specify what gloss visual contrast target is used.",
                    },
                    new DeviceOperationParameterDefinition
                    {
                        Key = "radianceFactor",
                        Type = DeviceOperationParameterTypes.Double,
                        Description ="Specify what gloss radiance factor target is used.",
                    },
                    new DeviceOperationParameterDefinition
                    {
                        Key = "heightCalibrationTarget",
                        Type = DeviceOperationParameterTypes.Double,
                        Description ="Specify what height calibration target is used.",
                    },
                ]
            },
            new ()
            {
                Identifier = "linearize", Title = "Linearize", Category = "linearize",
                Parameters =
                [
                    new DeviceOperationParameterDefinition
                    {
                        Key = "glossAssignedValues",
                        Type = DeviceOperationParameterTypes.DoubleList,
                        Description = "Specify the gloss assigned values for the curve.",
                    },
                    new DeviceOperationParameterDefinition
                    {
                        Key = "glossMeasuredValues",
                        Type = DeviceOperationParameterTypes.DoubleList,
                        Description = "Specify the gloss measured values for the curve.",
                    },
                ],
            }
        };
        
        return Task.FromResult(deviceCommands.AsEnumerable());
    }

    /// <summary>
    /// Offers calibrations by DeviceClass, each identifier being a key ExecuteCalibration accepts;
    /// any other class gets an empty list, though ExecuteCalibration still accepts the keys.
    /// </summary>
    public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations()
    {
        var result = new List<DeviceCalibrationDefinition>();

        switch (DeviceClass)
        {
            case "aesthetix":
                result.AddRange([
                    new DeviceCalibrationDefinition
                    {
                        Identifier = "white", Title = "White Calibration", Description = "Performs white reference calibration using the white calibration standard.",
                        Category = "calibration",
                        Parameters =
                        [
                            new DeviceOperationParameterDefinition
                            {
                                // Entered as a fraction: RunCalibration multiplies reflectance and
                                // visualContrast by 100 before sending.
                                Key = "reflectance",
                                Description = "Percent, 0.42 ≙ 42 %",
                                Type = DeviceOperationParameterTypes.Double
                            },
                            new DeviceOperationParameterDefinition
                            {
                                Key = "visualContrast",
                                Description = "Percent, 0.42 ≙ 42 %",
                                Type = DeviceOperationParameterTypes.Double
                            }
                        ],
                        RecommendedInterval = TimeSpan.FromDays(2),
                        OverdueInterval = TimeSpan.FromDays(7),
                    },
                    new DeviceCalibrationDefinition
                    {
                        Identifier = "black", Title = "Black Calibration", Description = "Performs black (specular and aspecular) reference calibration using the black calibration standard.",
                        Category = "calibration",
                        Parameters =
                        [
                            new DeviceOperationParameterDefinition
                            {
                                // Gloss is multiplied by 1 in RunCalibration, so the value in
                                // gloss units is sent unchanged.
                                Key = "gloss", Description = "GU (Gloss Units)", Type = DeviceOperationParameterTypes.Double
                            }
                        ],
                        RecommendedInterval = TimeSpan.FromDays(2),
                        OverdueInterval = TimeSpan.FromDays(7),
                    },
                    new DeviceCalibrationDefinition
                    {
                        Identifier = "height", Title = "Height Calibration", Description = "Performs height calibration using the texture standard.",
                        Category = "calibration",
                        Parameters =
                        [
                            new DeviceOperationParameterDefinition
                            {
                                Key = "height", Description = "µm", Type = DeviceOperationParameterTypes.Double
                            }
                        ],
                        RecommendedInterval = TimeSpan.FromDays(2),
                        OverdueInterval = TimeSpan.FromDays(7),
                    },
                    new DeviceCalibrationDefinition
                    {
                        Identifier = "ledFactor", Title = "LED Factor Calibration",
                        Description = "Measures and stores the per-unit LED conversion factor between the 20 mA and 80 mA drive levels (RD-2087). Place a mid-gloss tile (30-80 GU) on the port and let the instrument warm up for a few minutes first. Must be run before the gloss ladder calibration - the linearisation curves depend on the stored factor. Takes 15-30 seconds. Read the stored value back from the ledConversionFactor80Ma device property (0 = no factor stored, firmware table in use).",
                    },
                ]);
                break;

            // Only black is offered here, matching ExecuteCalibration, which runs just the START
            // step on classes other than aesthetix.
            case "aido":
                result.AddRange([
                    new DeviceCalibrationDefinition
                    {
                        Identifier = "black", Title = "Black Calibration", Description = "Performs black (specular) reference calibration using the black calibration standard.",
                        Category = "calibration",
                        Parameters =
                        [
                            new DeviceOperationParameterDefinition
                            {
                                Key = "gloss", Description = "GU (Gloss Units)", Type = DeviceOperationParameterTypes.Double
                            }
                        ],
                        RecommendedInterval = TimeSpan.FromDays(2),
                        OverdueInterval = TimeSpan.FromDays(7),
                    }
                ]);
                break;
        }

        return Task.FromResult(result.AsEnumerable());
    }
    
    /// <summary>
    /// The enum's numeric value becomes the string id the kernel receives; example: AspecRingAt0 is
    /// sent as "6".
    /// </summary>
    private void SwitchLedById(LedNames ledId, bool state)
    {
        var led = new Led { Id = ((int)ledId).ToString(), IsOn = state };
        SendLedState(led);
    }
    
    /// <summary>
    /// Sends six separate LED commands, one per ring position, in the order 0 to 300 degrees.
    /// </summary>
    public void AllRingLedsSwitch(bool state)
    {
        SwitchLedById(LedNames.AspecRingAt0, state);
        SwitchLedById(LedNames.AspecRingAt60, state);
        SwitchLedById(LedNames.AspecRingAt120, state);
        SwitchLedById(LedNames.AspecRingAt180, state);
        SwitchLedById(LedNames.AspecRingAt240, state);
        SwitchLedById(LedNames.AspecRingAt300, state);
    }
    
    public void SpecLedSwitch(bool state)
    {
        SwitchLedById(LedNames.Specular, state);
    }

    /// <summary>
    /// On or off is carried by the subtype, with the LED id as the payload.
    /// </summary>
    private void SendLedState(Led led)
    {
        KernelCommunications.SendData(
            AesthetixKernelCommunications.COMMAND.HARDWARE_REQUEST, 
            led.IsOn ? AesthetixKernelCommunications.SUBTYPE.LED_INDV_ON : AesthetixKernelCommunications.SUBTYPE.LED_INDV_OFF,
            led.Id);
    }

    /// <summary>
    /// A single trigger, measure, whose parameter keys are the ones ExecuteMeasurement reads.
    /// </summary>
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers()
    {
        var deviceCommands = new List<DeviceCommandDefinition>
        {
            new ()
            {
                Identifier = "measure", Title = "Measure", Category = "measure",
                Parameters =
                [
                    new DeviceOperationParameterDefinition
                    {
                        Key = "metricGroupKeys", Type = DeviceOperationParameterTypes.StringOption, Description = "Specify the metric group keys measured."
                    },
                    new DeviceOperationParameterDefinition
                    {
                        Key = "imageFormat", Type = DeviceOperationParameterTypes.String,
                        Description = "Image encoding for images in the RAE container. Allowed values: 'image/png' (default), 'image/jpeg', 'image/x-raw'. 'image/x-raw' returns the original kernel bytes (16-byte Aesthetix header + pixel data). Images that are cropped for display carry their placement within the full camera frame in the file metadata ('meta.image.region'). Directional-light captures (shade images) carry their light geometry in 'meta.image.lightSource' (slant/tilt in degrees) for consumers running their own photometric stereo. Images with a known camera scale carry 'meta.image.scale' (millimetersPerPixel).",
                    },
                    new DeviceOperationParameterDefinition
                    {
                        Key = "includeAttachments", Type = DeviceOperationParameterTypes.Boolean,
                        Description = "Specify whether to include the attachments, such as images.",
                    }
                ]
            }
        };

        return Task.FromResult(deviceCommands.AsEnumerable());
    }

    /// <summary>
    /// Runs a measurement synchronously despite returning a Task: it configures the kernel for the
    /// requested metrics, sends the request, blocks the calling thread for up to 60 s waiting for
    /// MeasurementReceived, checks the result for errors and converts it. The validation errors E27
    /// and E42 are thrown before the error handler is attached or anything is sent.
    /// </summary>
    public override Task<MeasurementComponent> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        Exception? communicationException = null;
        void OnCommunicationError(object? sender, Exception exception) => communicationException = exception;

        // GetMeasurementProfiles fills metricGroupKeys with MetricIds names, which is the value
        // handed to ParseMetricIdsArray here.
        var metrics = AesthetixHelpers.ParseMetricIdsArray(parameters?.FirstOrDefault(p => p.Key == "metricGroupKeys")?.Value);
        var aesthetixMetricIdList = metrics is not null ? new ObservableCollection<MetricIds>(metrics) : new ObservableCollection<MetricIds>();

        // A null and an empty array both throw E27.
        if (metrics is null || metrics.Length == 0)
        {
            throw new DeviceMeasureException(AesthetixErrorCodes.E27NoMetricGroupKeySpecified,
                "No metric group key has been specified.",
                ExceptionCategory.Setup);
        }

        // Requested output image encoding.
        var imageFormatValue = parameters?.FirstOrDefault(p => p.Key == "imageFormat")?.Value;
        // Failure throws E42 with the raw value in the message.
        if (!AesthetixHelpers.TryParseImageOutputFormat(imageFormatValue, out var imageOutputFormat))
        {
            throw new DeviceMeasureException(AesthetixErrorCodes.E42InvalidImageFormat,
                $"Unknown imageFormat value '{imageFormatValue}'. Allowed values: image/png, image/jpeg, image/x-raw.",
                ExceptionCategory.Setup);
        }

        RLog.Info("Taking a measurement with the following metric IDs: {keys}", string.Join(", ", aesthetixMetricIdList.Select(m => m.ToString())));

        // From here on, errors raised on the shared kernel object are recorded in
        // communicationException until the finally block removes the handler.
        KernelCommunications.CommunicationError += OnCommunicationError;
        try
        {
            // 1. Set measurement parameters
            KernelCommunications.ConfigureDeviceForModule(aesthetixMetricIdList);

            // 2. Send measurement command
            KernelCommunications.MeasurementReceived = false;
            // MeasurementReceived is cleared just before this send, so only a reply arriving after
            // this request can end the wait.
            KernelCommunications.SendData(
                AesthetixKernelCommunications.COMMAND.MEASUREMENT_REQUEST,
                AesthetixKernelCommunications.SUBTYPE.NO_SUBTYPE,
                "");

            // 3. Wait for the measurement finish
            var waitSuccessful = SpinWait.SpinUntil(() => (KernelCommunications?.MeasurementReceived ?? false) || communicationException != null,
                60000);

            // An error event ends the wait early and is rethrown as is; if it is a
            // DeviceCommunicationException, the catch below finds communicationException set and
            // does not call NotifyDeviceDisconnected itself.
            if (communicationException != null)
                throw communicationException;

            // After 60000 ms without a reply the device is disconnected and E39 thrown.
            if (!waitSuccessful)
            {
                var timeoutException = new DeviceMeasureException(
                    AesthetixErrorCodes.E39MeasurementTimeout,
                    "The measurement failed due to a timeout after 60000 ms.",
                    ExceptionCategory.Time);

                RLog.Error($"Measurement timeout E39 occurred. Disconnecting from the device...");
                NotifyDeviceDisconnected();

                throw timeoutException;
            }

            // 4. Check if there are any error data in the result. Also ignore measurement result if unable to communicate wih hardware
            if (KernelCommunications.LastAesthetixResult == null)
            {
                // A received flag with no stored result throws E40.
                throw new DeviceMeasureException(
                    AesthetixErrorCodes.E40DeviceReturnedEmptyResult,
                    "The instrument returned an empty result. This probably means that device communication is not working. Please check all cables and connections and retry the process.",
                    ExceptionCategory.Time);
            }

            var communicationError = false;
            // Every reported error is logged with its metric id, code and any message; code 4 in
            // any entry marks a hardware communication failure, while other codes are only logged
            // and conversion still proceeds.
            if (KernelCommunications.LastAesthetixResult.ErrorData?.Count > 0)
            {
                foreach (var errorDto in KernelCommunications.LastAesthetixResult.ErrorData)
                {
                    var errorMessage = $"Aesthetix measurement error\n  - {errorDto.ErrorMetricId}";
                    errorMessage += $"\n    error_code: {errorDto.ErrorCode}";

                    if (!string.IsNullOrWhiteSpace(errorDto.ErrorMessage))
                    {
                        errorMessage += "\n    error_message: " + errorDto.ErrorMessage;
                    }

                    RLog.Error(errorMessage);

                    communicationError = communicationError || errorDto.ErrorCode == 4; // 4 == Could not communicate with hardware
                }
            }

            // Thrown with communicationException still null, so the catch block below logs and
            // disconnects.
            if (communicationError)
            {
                throw new DeviceCommunicationException(AesthetixErrorCodes.E38UnableToCommunicateWithHardware,
                    $"Unable to communicate with the hardware. The device may be unplugged. Please reconnect the device.",
                    ExceptionCategory.Device);
            }

            // The converter encodes images in the requested format; a null conversion result
            // throws E40.
            var converter = new AesthetixMeasurementComponentToResultConverter(imageOutputFormat);

            return Task.FromResult(
                   converter.ConvertToMeasurementComponent(KernelCommunications.LastAesthetixResult)
                    ?? throw new DeviceMeasureException(
                    AesthetixErrorCodes.E40DeviceReturnedEmptyResult,
                    $"The measurement result could not be converted.",
                    ExceptionCategory.Device));
        }
        catch (DeviceCommunicationException)
        {
            // Disconnects only for communication exceptions raised by this method's own checks;
            // one delivered through the error event is rethrown unchanged, leaving E38 disconnects
            // to KernelCommunicationsOnCommunicationError.
            if (communicationException == null)
            {
                RLog.Error($"Device communication error occurred. Disconnecting from the device...");
                NotifyDeviceDisconnected();
            }

            throw;
        }
        finally
        {
            KernelCommunications.CommunicationError -= OnCommunicationError;
        }
    }

    /// <summary>
    /// Device-native measurement modules.
    /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
    private static readonly (Guid Id, string Key, string Title, MetricIds[] Metrics)[] AesthetixModules =
    [
        (AesthetixModuleIds.SurfaceBrilliance, "surface-brilliance", "Surface Brilliance",
            [
                MetricIds.Bloom, MetricIds.Gloss, MetricIds.Sharpness, MetricIds.Haze, MetricIds.ContrastHaze,
                MetricIds.Waviness, MetricIds.PciWaviness, MetricIds.Tension, MetricIds.VisualGloss, MetricIds.VisualContrast,
                MetricIds.VisualHaze, MetricIds.Spot, MetricIds.Surface
            ]),
        (AesthetixModuleIds.EffectFinish, "effect-finish", "Effect Finish",
            [
                MetricIds.Gloss, MetricIds.ContrastHaze, MetricIds.Waviness, MetricIds.Sparkle, MetricIds.Surface
            ]),
        (AesthetixModuleIds.Texture, "texture", "Texture",
            [
                MetricIds.Gloss, MetricIds.ContrastHaze, MetricIds.Cell, MetricIds.Roughness, MetricIds.Surface,
                MetricIds.MicroPeaks
            ]),
        (AesthetixModuleIds.CrossCutAdhesion, "cross-cut-adhesion", "Cross-Cut Adhesion",
            [
                MetricIds.Gloss, MetricIds.ContrastHaze, MetricIds.CrossCut, MetricIds.Surface
            ]),
        (AesthetixModuleIds.LinearScratch, "linear-scratch", "Linear Scratch",
            [
                MetricIds.Gloss, MetricIds.ContrastHaze, MetricIds.ScratchLinear, MetricIds.Surface
            ]),
        (AesthetixModuleIds.PolishingQuality, "polishing-quality", "Polishing Quality",
            [
                MetricIds.Gloss, MetricIds.Haze, MetricIds.ContrastHaze, MetricIds.VisualHaze, MetricIds.Sharpness,
                MetricIds.ScratchRadial, MetricIds.Surface
            ]),
        (AesthetixModuleIds.BoringThickness, "boring-thickness", "Boring Thickness",
            [MetricIds.Drill]),
        (AesthetixModuleIds.VisualDemo, "visual-demo", "Visual Demo",
            [MetricIds.Surface])
    ];
#pragma warning restore CA1861 // Avoid constant arrays as arguments

    /// <summary>
    /// AiDO measurement modules.
    /// </summary>
#pragma warning disable CA1861 // Avoid constant arrays as arguments
    private static readonly (Guid Id, string Key, string Title, MetricIds[] Metrics)[] AidoModules =
    [
        (AesthetixModuleIds.Aido, "aido-full", "Full Measurement",
            [MetricIds.Gloss, MetricIds.ContrastHaze, MetricIds.Sharpness, MetricIds.LuminanceHaze]),
        (AesthetixModuleIds.Aido, "aido-gloss", "Gloss",
            [MetricIds.Gloss]),
        (AesthetixModuleIds.Aido, "aido-contrast-haze", "Contrast Haze",
            [MetricIds.ContrastHaze]),
        (AesthetixModuleIds.Aido, "aido-sharpness", "Sharpness",
            [MetricIds.Sharpness]),
        (AesthetixModuleIds.Aido, "aido-luminance-haze", "Luminance Haze",
            [MetricIds.LuminanceHaze])
    ];
#pragma warning restore CA1861 // Avoid constant arrays as arguments

    /// <summary>
    /// Builds one profile per module: class aido uses the aido table and every other class, unknown
    /// ones included, uses the native table. Each identifier is the module key and metricGroupKeys
    /// lists the module's MetricIds names, e.g. boring-thickness yields ["Drill"] and the
    /// description "Measures Drill.". The Select is deferred, so RequiresLicence reads SerialNumber
    /// when the sequence is enumerated.
    /// </summary>
    public override Task<IEnumerable<MeasurementProfile>> GetMeasurementProfiles()
    {
        var modules = DeviceClass == "aido" ? AidoModules : AesthetixModules;

        return Task.FromResult(modules.Select(module => new MeasurementProfile
        {
            Identifier = module.Key,
            Title = module.Title,
            Description = $"Measures {string.Join(", ", module.Metrics)}.",
            Parameters =
            [
                new DeviceOperationParameter
                {
                    Key = "metricGroupKeys", Value = module.Metrics.Select(metric => metric.ToString()).ToArray(),
                }
            ],
            RequiredLicenceModuleId = RequiresLicence(module.Id) ? module.Id : null,
        }));
    }

    /// <summary>
    /// Order matters: the aido id is checked first and requires a licence, which covers all five
    /// aido profiles since they share one id; Visual Demo never requires one; Surface Brilliance is
    /// free when SerialNumber starts with PAX in any case, e.g. pax01 or PAX01, while a null serial
    /// requires the licence; every other module requires one.
    /// </summary>
    private bool RequiresLicence(Guid moduleId)
    {
        if (moduleId == AesthetixModuleIds.Aido)
        {
            return true;
        }

        // To perform a Visual Demo measurement with only a Surface measurement (and no other measurements)
        // a Licence Module is not required.
        if (moduleId == AesthetixModuleIds.VisualDemo)
        {
            return false;
        }

        // Surface Brilliance is license-gated except on PAX devices.
        if (moduleId == AesthetixModuleIds.SurfaceBrilliance
            && SerialNumber?.StartsWith(PaxSerialNumberPrefix, StringComparison.OrdinalIgnoreCase) == true)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stores each supplied setting, makes sure the live view runs for the requested source, then
    /// sends the stored exposure. An omitted argument keeps its previous stored value, and the key
    /// is normalized with ToLower then ToUpperCamelCase, the form StartLiveView compares
    /// case-sensitively with Aspec and Spec.
    /// </summary>
    public override void StartImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1.0, string? mimeType = null, double? quality = null)
    {
        var normalizedSourceKey = sourceKey.ToLower().ToUpperCamelCase();

        // Always store configuration
        if (exposureTimeMilliseconds != null)
        {
            _storedExposureTime = exposureTimeMilliseconds.Value;
        }
        if (scaleFactor != null)
        {
            // Example: 2.0 is stored as 1.0 and 0.05 as 0.1.
            _storedScaleFactor = Math.Clamp(scaleFactor.Value, 0.1, 1.0);
        }
        if (!string.IsNullOrEmpty(mimeType))
        {
            _storedMimeType = mimeType;
        }
        if (quality != null)
        {
            _storedQuality = quality.Value;
        }

        // If not active, start it
        if (!KernelCommunications.IsLiveViewActive)
        {
            // StartLiveView is async, so it is run on the thread pool and waited on, blocking this
            // caller for at least its one-second sleep; any exception arrives wrapped in an
            // AggregateException.
            Task.Run(async () => await StartLiveView(normalizedSourceKey)).Wait();
        }
        // If active but different source, stop old and start new
        else if (!normalizedSourceKey.Equals(_storedSourceKey, StringComparison.InvariantCultureIgnoreCase))
        {
            // Passing the stored key makes StopImageStream's key check pass, so the old lighting
            // is switched off before the new source's LEDs are set.
            StopImageStream(_storedSourceKey);
            Task.Run(async () => await StartLiveView(normalizedSourceKey)).Wait();
        }

        // Stored after any start so the key checks elsewhere refer to the running source;
        // requesting the source that is already active skips both branches above, so only the
        // exposure is resent.
        _storedSourceKey = normalizedSourceKey;

        // Always apply exposure setting (whether starting new or already active)
        SendExposureSettings(normalizedSourceKey, _storedExposureTime);
    }

    /// <summary>
    /// Does nothing unless a live view is running for this key, compared case-insensitively with
    /// the stored normalized key. Otherwise it stops the display, switches off all ring LEDs and
    /// the specular LED, and clears the active flag and stored key so the next start begins from
    /// scratch.
    /// </summary>
    public override void StopImageStream(string sourceKey)
    {
        if (!KernelCommunications.IsLiveViewActive)
        {
            return;
        }

        if (!sourceKey.Equals(_storedSourceKey, StringComparison.InvariantCultureIgnoreCase))
        {
            return;
        }

        KernelCommunications.SendData(AesthetixKernelCommunications.COMMAND.DISPLAY_REQUEST, AesthetixKernelCommunications.SUBTYPE.STOP, "");
        AllRingLedsSwitch(false);
        SpecLedSwitch(false);
        KernelCommunications.IsLiveViewActive = false;
        _storedSourceKey = ""; // Clear stored source key when stopped
    }

    /// <summary>
    /// Changes settings only for the running source and ignores any other call without error. A new
    /// exposure is sent at once; scale, MIME type and quality are only stored and take effect at
    /// the next GetImage call from a snapshot or stream.
    /// </summary>
    public override void ConfigureImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null, string? mimeType = null, double? quality = null)
    {
        var normalizedSourceKey = sourceKey.ToLower().ToUpperCamelCase();

        // Only allow configuration changes if this is the active source
        if (!KernelCommunications.IsLiveViewActive || !normalizedSourceKey.Equals(_storedSourceKey, StringComparison.InvariantCultureIgnoreCase))
        {
            return; // Silently ignore if not the active source
        }

        if (exposureTimeMilliseconds != null)
        {
            _storedExposureTime = exposureTimeMilliseconds.Value;
            SendExposureSettings(normalizedSourceKey, _storedExposureTime);
        }

        if (scaleFactor != null)
        {
            _storedScaleFactor = Math.Clamp(scaleFactor.Value, 0.1, 1.0);
        }

        if (!string.IsNullOrEmpty(mimeType))
        {
            _storedMimeType = mimeType;
        }

        if (quality != null)
        {
            _storedQuality = quality.Value;
        }
    }

    /// <summary>
    /// Always throws E35 as NotSupported; images come from GetImageStreamSnapshot or StreamImages
    /// instead.
    /// </summary>
    public override Task<(byte[] Data, string MimeType)> GetImage(string sourceKeyRaw, double? exposureTimeMilliseconds, double? quality = 1d)
    {
        // This method is deprecated for Aesthetix devices
        throw new DeviceImageException(AesthetixErrorCodes.E35AesthetixImageStreamRequired,
            "The get-image method is deprecated for Aesthetix devices. Please use the image-stream functionality instead.", ExceptionCategory.NotSupported);
    }

    /// <summary>
    /// Returns one frame from the running stream, blocking the caller for up to 10 s until the
    /// source's update flag is set. Unlike StartImageStream, sourceKey is not normalized here, so
    /// it must match the stored key apart from case.
    /// </summary>
    public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey)
    {
        // Check if live view is active
        if (!KernelCommunications.IsLiveViewActive || !sourceKey.Equals(_storedSourceKey, StringComparison.InvariantCultureIgnoreCase))
        {
            throw new DeviceImageException(AesthetixErrorCodes.E36ImageStreamNotActive,
                $"Image stream for source '{sourceKey}' is not active. Start the stream first using the start stream functionality.", ExceptionCategory.State);
        }

        // Checked after the stream state, so an inactive stream reports E36 before a missing
        // device reports E38.
        if (!KernelCommunications.IsHardwareConnected)
        {
            throw new DeviceCommunicationException(AesthetixErrorCodes.E38UnableToCommunicateWithHardware,
                $"Unable to get image snapshot. The device may be unplugged. Please reconnect the device.", ExceptionCategory.Device);
        }
        
        // Wait for a new frame before trying to grab the bytes.
        bool successfulWait = SpinWait.SpinUntil(() => GetWaitingCheck(sourceKey), 10000);
        
        // A wait that times out is treated as a lost device: it disconnects, then throws E41.
        if(!successfulWait)
        {
            NotifyDeviceDisconnected();
            throw new DeviceImageException(AesthetixErrorCodes.E41NoImageReceived,
                $"There was an error while receiving an image from '{sourceKey}'. " +
                $"Please check the connection and try again.",
                ExceptionCategory.Device);
        }

        // Uses the format, scale and quality stored by StartImageStream or ConfigureImageStream.
        var imageBytesTuple = KernelCommunications.GetImage(sourceKey, _storedMimeType, _storedScaleFactor, _storedQuality);

        return Task.FromResult(imageBytesTuple);
    }

    /// <summary>
    /// Sends the exposure as a text command in microseconds, e.g. 50 ms becomes "aspec 50000" and
    /// 0.0625 ms becomes "spec 62.5"; InvariantCulture keeps a dot as the decimal separator.
    /// </summary>
    private void SendExposureSettings(string sourceKey, double exposureMs)
    {
        // Convert ms to us (multiply by 1000)
        double exposureUs = exposureMs * 1000.0;

        string exposureStr = exposureUs.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The key is matched case-insensitively; any key other than aspec or spec throws
        // ArgumentException before anything is sent.
        string command = sourceKey.ToLowerInvariant() switch
        {
            "aspec" => $"aspec {exposureStr}",
            "spec" => $"spec {exposureStr}",
            _ => throw new ArgumentException("Invalid source key", nameof(sourceKey))
        };

        KernelCommunications.SendData(
            AesthetixKernelCommunications.COMMAND.SETTINGS_REQUEST,
            AesthetixKernelCommunications.SUBTYPE.TIME,
            command);
    }

    /// <summary>
    /// Maps a source key to the kernel's per-camera update flag; any other key yields false, so a
    /// wait on it runs until its timeout.
    /// </summary>
    private bool GetWaitingCheck(string sourceKey)
    {
        var check = sourceKey.ToLowerInvariant() switch
        {
            "aspec" => KernelCommunications.IsAspecImageUpdated,
            "spec" => KernelCommunications.IsSpecImageUpdated,
            _ => false
        };

        return check;
    }

    // Streams images from the firmware: polls for new frames and yields each captured image.
    public override async IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(
        string sourceKey,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {

        // Fail explicitly when the stream for this source has not been started.
        if (!KernelCommunications.IsLiveViewActive || !sourceKey.Equals(_storedSourceKey, StringComparison.InvariantCultureIgnoreCase))
        {
            // Thrown when the iterator is first advanced rather than when StreamImages is called,
            // since the body of an async iterator only runs on enumeration.
            throw new DeviceImageException(AesthetixErrorCodes.E36ImageStreamNotActive, $"Image stream for source '{sourceKey}' is not active. Start the stream first using StartImageStream().", ExceptionCategory.State);
        }

        if (!KernelCommunications.IsHardwareConnected)
        {
            throw new DeviceCommunicationException(AesthetixErrorCodes.E38UnableToCommunicateWithHardware, $"Unable to stream images. The device may be unplugged. Please reconnect the device.", ExceptionCategory.Device);
        }

        // Clear update flags to start fresh
        KernelCommunications.IsAspecImageUpdated = false;
        KernelCommunications.IsSpecImageUpdated = false;

        var emittedImage = default((byte[] imageBytes, string imageFormat, DateTimeOffset timestamp));

        while (!cancellationToken.IsCancellationRequested)
        {
            // The blocking SpinWait runs on the thread pool so the iterator stays asynchronous,
            // and it checks cancellation itself so a cancelled stream stops within one spin cycle
            // instead of after 10 s. The token given to Task.Run only matters if it is already
            // cancelled before the task starts, in which case the await throws a cancellation
            // exception instead of reaching the break.
            var waitSuccessful = await Task.Run(
                () => SpinWait.SpinUntil(
                    () => GetWaitingCheck(sourceKey) || cancellationToken.IsCancellationRequested,
                    10000),
                cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // A 10 s timeout neither ends the stream nor disconnects: GetImage is called with an
            // extra true argument and its result is still yielded.
            var imageBytesTuple = waitSuccessful
                ? KernelCommunications.GetImage(sourceKey, _storedMimeType, _storedScaleFactor, _storedQuality)
                : KernelCommunications.GetImage(sourceKey, _storedMimeType, _storedScaleFactor, _storedQuality, true);

            // The timestamp is the UTC time of retrieval, not of capture.
            emittedImage = (imageBytesTuple.ImageData, imageBytesTuple.MimeType, DateTimeOffset.UtcNow);

            yield return emittedImage;
        }
    }


    /// <summary>
    /// Selects the lighting for the source, waits one second, starts the display, sends the camera
    /// parameters as BSON under PHASE_SHIFT_REQUEST, and only then marks the live view active. An
    /// unknown key changes no LEDs and sends both camera flags as false.
    /// </summary>
    private async Task StartLiveView(string sourceKey)
    {
        // The other source's lighting is switched off before this source's lighting is switched
        // on.
        switch (sourceKey.ToLowerInvariant())
        {
            case "aspec":
                SpecLedSwitch(false);
                AllRingLedsSwitch(true);
                break;

            case "spec":
                AllRingLedsSwitch(false);
                SpecLedSwitch(true);
                break;
        }

        // Thread.Sleep blocks the thread-pool thread this runs on for one second between switching
        // the LEDs and starting the display.
        Thread.Sleep(1000);

        KernelCommunications.SendData(AesthetixKernelCommunications.COMMAND.DISPLAY_REQUEST, AesthetixKernelCommunications.SUBTYPE.START, "");

        // The comparisons are case-sensitive, so the key must arrive in the normalized form
        // StartImageStream produces; auto exposure is off on both cameras, and StartImageStream
        // then sets the exposure through SendExposureSettings.
        var liveViewJson = new LiveViewJson
        {
            IsAspecCameraRunning = sourceKey == "Aspec",
            IsSpecCameraRunning = sourceKey == "Spec",
            IsAspecAutoExposureEnabled = false,
            IsSpecAutoExposureEnabled = false
        };

        var ms = new MemoryStream();
        await using var bw = new BsonDataWriter(ms);
        var serializer = new JsonSerializer();
        serializer.Serialize(bw, liveViewJson);

        KernelCommunications.SendData(AesthetixKernelCommunications.COMMAND.PHASE_SHIFT_REQUEST, AesthetixKernelCommunications.SUBTYPE.PARAMETERS, ms.ToArray());

        // Set last, so an exception from any send above leaves the live view marked inactive.
        KernelCommunications.IsLiveViewActive = true;
    }

    /// <summary>
    /// The numeric values are the LED ids SwitchLedById sends to the kernel, and they do not follow
    /// the ring angles in order: the 0 degree ring LED is 6 and the specular LED is 0.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMember.Local", Justification = "Used in switch statements with string and conditional compilation.")]
    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "These names are used to communicate LED identifiers.")]
    private enum LedNames
    {
        Specular = 0,
        AspecRingAt60 = 1,
        AspecRingAt120 = 2,
        AspecRingAt180 = 3,
        AspecRingAt240 = 4,
        AspecRingAt300 = 5,
        AspecRingAt0 = 6,
        AspecLine = 7,
        AspecSpot = 8
    }

    /// <summary>
    /// Pairs the id string built by SwitchLedById with the requested state for SendLedState.
    /// </summary>
    private struct Led
    {
        public string Id;
        public bool IsOn;
    }
}
