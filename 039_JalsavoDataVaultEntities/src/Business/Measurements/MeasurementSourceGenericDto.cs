/*
 * Reads and writes a measurement source under short JSON names. Required.Default lets each of the
 * four values be absent or null.
 */
using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Transfer form of MeasurementSource.
/// </summary>
public record MeasurementSourceGenericDto : IMeasurementSource
{
    [JsonProperty("devId", Required = Required.Default)]
    public string? DeviceIdentifier { get; set; }

    [JsonProperty("loc", Required = Required.Default)]
    public string? LocationName { get; set; }

    [JsonProperty("lat", Required = Required.Default)]
    public string? Latitude { get; set; }

    [JsonProperty("lon", Required = Required.Default)]
    public string? Longitude { get; set; }
}
