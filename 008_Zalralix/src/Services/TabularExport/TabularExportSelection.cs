namespace Zalralix.Services.TabularExport;

/// <summary>
/// The user's choices for one tabular export: which data metrics to emit, whether to lead with
/// the ever-present meta columns, and whether to apply formula colors to the values.
/// </summary>
public record TabularExportSelection
{
    /// <summary>IDs of the data metrics (not meta), in bundle metric order.</summary>
    public HashSet<string> MetricIds { get; init; } = [];

    /// <summary>Lead with the bundle's meta columns (Index, Name, categories).</summary>
    public bool IncludeMetaColumns { get; init; } = true;

    /// <summary>Shade cells according to the bundle's formulas and acceptance tolerances.</summary>
    public bool ApplyColors { get; init; } = true;
}
