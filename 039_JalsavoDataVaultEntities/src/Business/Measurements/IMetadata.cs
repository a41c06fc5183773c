/*
 * Unit, accuracy and an optional environment component, tied by the constraint to one measurement
 * component type.
 */
namespace Jalsavo.DataVault.Entities.Business.Measurements;

public interface IMetadata<TComponent> where TComponent : IMeasurementComponent<TComponent>
{
    string? Unit { get; set; }
    string? Accuracy { get; set; }
    IMeasurementComponent<TComponent>? Environment { get; set; }
}
