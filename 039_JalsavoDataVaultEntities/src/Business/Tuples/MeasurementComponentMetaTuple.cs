using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.DataVault.Entities.Business.Tuples;

/// <summary>
/// Represents a tuple containing a MeasurementMeta and its associated MeasurementComponent.
/// </summary>
public record MeasurementComponentMetaTuple
{
    /// <summary>
    /// Gets the MeasurementMeta instance associated with the current context.
    /// </summary>
    public required MeasurementMeta Meta { get; init; }

    /// <summary>
    /// Gets the measurement component associated with the current instance.
    /// </summary>
    public required MeasurementComponent Component { get; init; }
}
