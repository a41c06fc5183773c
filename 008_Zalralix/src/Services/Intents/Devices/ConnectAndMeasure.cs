using System.ComponentModel;
using System.Text.Json;

namespace Zalralix.Services.Intents.Devices;

/// <summary>
/// Takes a measurement with a connected device: triggers it, waits for the
/// result and stores it in a table.
/// </summary>
[Intent("connect_and_measure", "Connect and measure", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Takes a measurement: connects the device when needed, triggers the measurement, waits for the result and stores it in a table. The output names the table (bundleId) and the stored measurement (measurementId).")]
public sealed record ConnectAndMeasure(
    [property: Description("Device identifier, from scan_for_devices or list_connected_devices.")]
    string DeviceIdentifier,
    [property: Description("Measurement trigger key, from list_measurement_triggers.")]
    string MeasurementKey,
    [property: Description("Optional trigger parameters as key/value pairs.")]
    IReadOnlyDictionary<string, JsonElement>? Parameters = null,
    [property: Description("Table (bundle) id to store into; omitted, the table \"MCP Measurements\".")]
    string? BundleId = null) : IIntent
{
    /// <summary>Table the measurement is stored into when none is given.</summary>
    public const string DefaultTable = "MCP Measurements";
}
