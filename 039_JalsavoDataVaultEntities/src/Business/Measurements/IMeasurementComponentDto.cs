namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// A stored or transferred form of a measurement component (JSON, database). It carries the same
/// members as the entity, so metadata can hold it as its environment.
/// </summary>
public interface IMeasurementComponentDto<TComponent> : IMeasurementComponent<TComponent>
    where TComponent : IMeasurementComponentDto<TComponent>
{
}
