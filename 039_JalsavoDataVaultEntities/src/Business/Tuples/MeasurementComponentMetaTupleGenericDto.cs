using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.DataVault.Entities.Business.Tuples;

/// <summary>
/// Represents a data transfer object that combines measurement metadata and measurement component data.
/// </summary>
public record MeasurementComponentMetaTupleGenericDto
{
    /// <summary>
    /// Gets the measurement metadata.
    /// </summary>
    public required MeasurementMetaGenericDto Meta { get; init; }

    /// <summary>
    /// Gets the measurement component data.
    /// </summary>
    public required MeasurementComponentGenericDto Component { get; init; }
}
