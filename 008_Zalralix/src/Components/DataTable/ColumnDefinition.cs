using Schema;

namespace Zalralix.Components.DataTable;

/// <summary>
/// Column description for the data table; Id is required so a column stays identifiable across view
/// re-renders.
/// </summary>
public class ColumnDefinition
{
    public ColumnDefinition()
    {
    }

    /// <summary>
    ///     Unique id for this column. We need one unique per View to avoid referencing the wrong column after each view gets
    ///     rendered.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Defaults to empty string, so Name is never null even when not set.
    /// </summary>
    public string Name { get; set; } = "";

    public bool Pinned { get; set; }

    public required Metric Metric { get; set; }
}
