/*
 * Immutable description a device gives of itself, mapped from snake_case JSON keys through
 * System.Text.Json attributes.
 */
namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// What the device reports about itself.
/// </summary>
public sealed record TamsDeviceInfo
{
    [JsonPropertyName("serial")]
    public string Serial { get; init; } = "";

    [JsonPropertyName("firmware")]
    public string Firmware { get; init; } = "";

    [JsonPropertyName("compile_date")]
    public string CompileDate { get; init; } = "";

    [JsonPropertyName("harvest_mode")]
    public TamsHarvestMode HarvestMode { get; init; }

    [JsonPropertyName("busy")]
    public bool Busy { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; } = "";

    [JsonPropertyName("hashing_running")]
    public bool HashingRunning { get; init; }

    /// <summary>
    /// Nullable, so a payload without this key reads as null rather than zero.
    /// </summary>
    [JsonPropertyName("measurements_in_memory")]
    public int? MeasurementsInMemory { get; init; }

    /// <summary>
    /// Like the strings, this defaults to empty, so a payload without this key yields no interfaces
    /// rather than null.
    /// </summary>
    [JsonPropertyName("interfaces")]
    public IReadOnlyList<TamsNetworkInterface> Interfaces { get; init; } = [];

    [JsonPropertyName("preferred_ip")]
    public string PreferredIp { get; init; } = "";
}
