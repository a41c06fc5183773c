using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.DataVault.Entities.Business.Meta;

/// <summary>
/// Has its own identity and version from IIdentifiable, separate from MeasurementIdentifier, so the
/// two identifiers need not be equal.
/// </summary>
public interface IMeasurementMeta : IIdentifiable
{
    /// <summary>
    /// Reference to the full measurement data.
    /// </summary>
    string? MeasurementIdentifier { get; set; }

    /// <summary>
    /// The module (using the engine) that created the measurement.
    /// </summary>
    string? ModuleIdentifier { get; set; }

    /// <summary>
    /// Denotes whether the measurement is a compound measurement.
    /// </summary>
    MeasurementTypes? MeasurementType { get; set; }

    /// <summary>
    /// Timestamp of the measurement acquisition. If the measurement engine
    /// allows the user to modify the timestamp (e.g. historic import), use
    /// the SourceTimestamp for the original timestamp.
    /// </summary>
    DateTimeOffset? Timestamp { get; set; }

    /// <summary>
    /// The original timestamp if the user modified the measurement timestamp.
    /// </summary>
    DateTimeOffset? SourceTimestamp { get; set; }

    /// <summary>
    /// Index of the occurrence of the same measurement identifier
    /// (useful for history functions).
    /// </summary>
    int? Index { get; set; }

    // descriptive fields

    string? Name { get; set; }
    /// <summary>
    /// These descriptive fields are all nullable, and this contract places no length or format
    /// constraints on them.
    /// </summary>
    string? Project { get; set; }
    string? Batch { get; set; }
    string? Customer { get; set; }
    string? Comments { get; set; }

    /// <summary>Coarse grouping labels for fast search.</summary>
    string[]? Tags { get; set; }

    /// <summary>Identifier of the measurement group this belongs to.</summary>
    string? GroupIdentifier { get; set; }

    /// <summary>User defined human readable name for the group.</summary>
    string? GroupLabel { get; set; }

    /// <summary>Concatenation of metadata fields used for searching.</summary>
    string? SearchableText { get; set; }

    /// <summary>
    /// Denormalized category assignments of the owning measurement. Maps a
    /// category key to the assigned category label. Carried so search results
    /// rendered from metadata alone can show categories without fetching every
    /// full measurement; kept in step with the owning measurement on write.
    /// </summary>
    Dictionary<string, string>? CategoryAssignments { get; set; }
}
