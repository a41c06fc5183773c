namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Unit, accuracy and measuring environment of a measurement component.
/// </summary>
public record Metadata<TComponent> : IMetadata<TComponent> where TComponent : IMeasurementComponent<TComponent>
{
    public string? Unit { get; set; }
    public string? Accuracy { get; set; }
    public IMeasurementComponent<TComponent>? Environment { get; set; }
}
