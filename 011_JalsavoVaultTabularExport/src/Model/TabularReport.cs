namespace Jalsavo.Vault.TabularExport.Model;

/// <summary>A report ready to be exported: the file format is chosen at export time, not at construction time.</summary>
public record TabularReport {
    /// <summary>
    /// Used as the Excel sheet name after sanitizing; an empty or blank title becomes "Export".
    /// </summary>
    public required string Title { get; init; }
    public List<TabularColumn> Columns { get; init; } = new();
    /// <summary>
    /// A row may hold fewer or more cells than Columns; exporters pad or ignore the difference.
    /// </summary>
    public List<TabularRow> Rows { get; init; } = new();
}
