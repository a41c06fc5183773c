namespace Zalralix.Porters;

/// <summary>One row of a <see cref="PorterTable"/> — one job item's worth of key/value pairs plus whatever
/// files were attached to it, so the whole row can be exported without the plug-in's own job-state model being
/// visible. <see cref="Values"/> is keyed by <see cref="PorterTableColumn.Id"/>; a column with no entry for this
/// row is written as a blank cell by every exporter (the same rule meta columns already follow). <see cref="Id"/>,
/// <see cref="Name"/>, <see cref="Index"/> and <see cref="Timestamp"/> are carried as structured fields rather than
/// rebuilt from <see cref="Values"/> so exporters and the registration's meta-column switches have something
/// stable to read without having to distinguish "the plug-in's value column named ID" from "the table's ID
/// column".</summary>
public sealed record PorterTableRow
{
    /// <summary>Stable per-row id within one table — <c>"id-&lt;irid-item-id&gt;"</c> in practice.</summary>
    public string Id { get; init; } = "";

    /// <summary>Display name for this row — drives the tab label, the README row, duplicate-name disambiguation.</summary>
    public string Name { get; init; } = "";

    /// <summary>Zero-based position of this row in <see cref="PorterTable.Rows"/> (distinct from the one-based
    /// Index column value a plug-in might also emit as a regular value).</summary>
    public int Index { get; init; }

    /// <summary>When this item was last measured, or null if it never was.</summary>
    public DateTimeOffset? Timestamp { get; init; }

    /// <summary>Column id → value, for every value column. Absent → blank cell, same as a meta column not registered.</summary>
    public IReadOnlyDictionary<string, object?> Values { get; init; } = new Dictionary<string, object?>();

    /// <summary>Files attached to this row (screenshots, saved spreadsheets, ...), generic name + owning part so a
    /// Porter that understands media (the PowerPoint Porter, the docx/xlsx Porters) can embed them while one that
    /// doesn't care can ignore them entirely.</summary>
    public IReadOnlyList<PorterTableFile> Files { get; init; } = [];

    /// <summary>Convenience accessor by column id, with null when absent.</summary>
    public object? Value(string columnId) => Values.TryGetValue(columnId, out var v) ? v : null;
}
