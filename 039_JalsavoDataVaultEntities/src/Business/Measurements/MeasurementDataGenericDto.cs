using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Transfer form of MeasurementData. The value travels as serialized text together with the full
/// name of its type, which ToEntity uses to read it back; Value carries the live object as well.
/// </summary>
public record MeasurementDataGenericDto : IMeasurementData
{
    [JsonProperty("class")]
    public string ClassType { get; init; } = null!;

    [JsonProperty("ver")]
    public int Version { get; init; }

    [JsonProperty("valType", Required = Required.Default)]
    public string? ValueType { get; init; }

    [JsonProperty("valSer", Required = Required.Default)]
    public string? SerializedValue { get; init; }

    [JsonProperty("val", Required = Required.Default)]
    public object? Value { get; set; }
}
