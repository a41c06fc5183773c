namespace Zalralix.Porters;

/// <summary>A format-agnostic table of measurements: columns and rows of a plug-in job's last run, plus
/// any media readings attached. Built by the plug-in (its shell) from its run results, then handed to the Porters
/// core and printed — the core does not know what the rows mean beyond "this column is a timestamp", "this
/// value is a number", "this file is a screenshot"; that knowledge lives in the rows themselves and in
/// the <see cref="Options"/> the shell supplies. A Porter exports a table without caring which plug-in
/// produced it, so what the user sees is the same regardless of which plug-in/device it came from.</summary>
public sealed record PorterTable
{
    /// <summary>The tab/file name for this table — usually the job name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Every column, in the order they appear left to right. Meta-columns (the Duplicate / ID /
    /// Timestamp prefix, <see cref="PorterTableColumn.IsMeta"/>) come first by convention, then the plug-in's
    /// own value columns; exporters decide which of those to actually write, and in what order,
    /// from the registration they're given, so a Porter never hard-codes the layout.</summary>
    public IReadOnlyList<PorterTableColumn> Columns { get; init; } = [];

    /// <summary>The data rows, in the order they apply (top to bottom in the exported file, etc.).</summary>
    public IReadOnlyList<PorterTableRow> Rows { get; init; } = [];

    /// <summary>Free-form options the shell supplies describing how this table was produced (az file,
    /// README/COMMENT lines, ...) so a Porter can include, say, a README footer or pick a metadata sheet name
    /// without plug-in-specific prose leaking into the core SDK.</summary>
    public IReadOnlyDictionary<string, string> Options { get; init; } = new Dictionary<string, string>();

    /// <summary>Resolves an attached file (an image, a spreadsheet, ...) to its raw bytes, on demand. Lets a
    /// Porter that understands media (the PowerPoint Porter, the docx/xlsx Porters) embed the file without the
    /// table itself having to carry the bytes up front — and lets a Porter that doesn't care ignore it entirely
    /// and write only the value columns and media links.</summary>
    public Func<PorterTableFile, byte[]?> LoadFile { get; init; } = _ => null;

    /// <summary>Convenience accessor for an option by key, with a fallback when it's absent.</summary>
    public string Option(string key, string fallback = "") => Options.TryGetValue(key, out var v) ? v : fallback;
}
