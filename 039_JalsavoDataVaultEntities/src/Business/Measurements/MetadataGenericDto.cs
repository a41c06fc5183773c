using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Transfer form of Metadata; the environment is a component DTO of the same tree type.
/// </summary>
public record MetadataGenericDto<TComponent> : IMetadata<TComponent> where TComponent : IMeasurementComponent<TComponent>
{
    [JsonProperty("unit", Required = Required.Default)]
    public string? Unit { get; set; }

    [JsonProperty("acc", Required = Required.Default)]
    public string? Accuracy { get; set; }

    [JsonProperty("env", Required = Required.Default)]
    public IMeasurementComponent<TComponent>? Environment { get; set; }
}
