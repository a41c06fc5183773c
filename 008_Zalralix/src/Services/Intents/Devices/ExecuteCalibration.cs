using System.ComponentModel;
using System.Text.Json;

namespace Zalralix.Services.Intents.Devices;

/// <summary>
/// Executes a device calibration routine.
/// </summary>
[Intent("execute_calibration", "Calibrate a device", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Runs a calibration routine on a connected device. This changes the device's calibration state.")]
public sealed record ExecuteCalibration(
    [property: Description("Identifier of the connected device.")]
    string DeviceIdentifier,
    [property: Description("Calibration key, from list_calibrations.")]
    string CalibrationKey,
    [property: Description("Optional calibration parameters as key/value pairs.")]
    IReadOnlyDictionary<string, JsonElement>? Parameters = null) : IIntent;
