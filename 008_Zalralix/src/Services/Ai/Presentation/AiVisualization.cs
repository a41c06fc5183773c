using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Zalralix.Services.Ai.Presentation;

/// <summary>
/// One series of a chart. The Y values and an optional X of each point.
/// </summary>
public sealed record AiChartSeries(
    [property: System.ComponentModel.Description("Legend name of the series.")]
    string Name,
    [property: System.ComponentModel.Description("The values: one per category for bar, line and histogram, the y of each point for scatter and line with x, all raw values of the group for box.")]
    IReadOnlyList<double?> Y,
    [property: System.ComponentModel.Description("Numeric x of each point, for scatter and for line charts over a numeric axis. Omit when the chart has categories.")]
    IReadOnlyList<double?>? X = null,
    [property: System.ComponentModel.Description("Optional label of each point, e.g. the measurement name, shown in the tooltip.")]
    IReadOnlyList<string?>? Labels = null)
{
    [System.ComponentModel.Description("Measurement ids of the points, in the same order, so the user can find them in the table. Optional.")]
    public IReadOnlyList<string?>? MeasurementIds { get; init; }
}

/// <summary>
/// A vertical or horizontal line drawn over a chart: a limit, a target, mean plus sigma.
/// </summary>
public sealed record AiChartMarker(
    [property: System.ComponentModel.Description("Short label, e.g. USL, LSL, Target, Mean.")]
    string Label,
    [property: System.ComponentModel.Description("Position on the axis.")]
    double Value,
    [property: System.ComponentModel.Description("Axis the value lies on: Y draws a horizontal line, X a vertical one.")]
    AiChartAxis Axis = AiChartAxis.Y,
    [property: System.ComponentModel.Description("Limit (red), Warning (amber), Target (green) or Mean (neutral).")]
    AiChartMarkerKind Kind = AiChartMarkerKind.Limit);

/// <summary>
/// A chart over the measurement result, spoken in words the renderer understands
/// instead of ECharts option JSON.
/// </summary>
public sealed record AiChart(
    AiChartKind Kind,
    string Title,
    IReadOnlyList<AiChartSeries> Series,
    IReadOnlyList<string>? Categories = null,
    string? XLabel = null,
    string? YLabel = null,
    IReadOnlyList<AiChartMarker>? Markers = null,
    string? Caption = null)
{
    /// <summary>
    /// Most points a chart may carry, counted as the Y values of all its series.
    /// </summary>
    public const int MaxPoints = 20_000;

    /// <summary>
    /// Counts only Y values, since X, labels and ids run parallel to them; compare this against
    /// MaxPoints.
    /// </summary>
    public int PointCount => Series.Sum(series => series.Y.Count);
}

/// <summary>
/// A table of the measurement result: columns and rows of raw values, rendered
/// with a number format and exported as tab separated text.
/// </summary>
public sealed record AiTable(
    string Title,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    string? Caption = null)
{
    /// <summary>Most rows a table may have.</summary>
    public const int MaxRows = 500;

    /// <summary>
    /// The number a cell stands for, whether it arrived typed or as a JSON
    /// element; a JSON string holding a number in invariant format counts as
    /// well. Null is no number at all.
    /// </summary>
    public static double? Number(object? cell) => cell switch
    {
        JsonElement element when element.ValueKind == JsonValueKind.Number
            => element.GetDouble(),
        // a numeric string is still a number
        JsonElement { ValueKind: JsonValueKind.String } element
            when double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture,
                out var parsed)
            => parsed,
        double d => d,
        float f => f,
        int i => i,
        long l => l,
        decimal m => (double)m,
        _ => null
    };

    /// <summary>The cell as text: a number in a short readable format of the culture, the rest as it comes.</summary>
    public static string Text(object? cell, CultureInfo culture) => cell switch
    {
        null or JsonElement
        {
            // Null and undefined JSON render as an empty cell, the same as a missing C# value.
            ValueKind: JsonValueKind.Null or JsonValueKind.Undefined
        } => string.Empty,
        // unwrap a JSON string rather than falling through to GetRawText,
        // which would keep its quotes
        JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
        JsonElement { ValueKind: JsonValueKind.Number } element => FormatNumber(element.GetDouble(), culture),
        JsonElement { ValueKind: JsonValueKind.True } => "✓",
        JsonElement { ValueKind: JsonValueKind.False } => "✗",
        JsonElement element => element.GetRawText(),
        bool b => b ? "✓" : "✗",
        _ when Number(cell) is { } number => FormatNumber(number, culture),
        _ => cell.ToString() ?? string.Empty
    };

    /// <summary>Tab separated rows, header included, raw values.</summary>
    public string ToTsv()
    {
        var builder = new StringBuilder();
        // The header row goes through the same cleaning as the data cells, so a column name cannot
        // break the layout either.
        builder.AppendLine(string.Join('\t', Columns.Select(Clean)));
        foreach (var row in Rows)
        {
            // Numbers go out with "R" in invariant culture so the export round-trips exactly,
            // unlike the shortened display format; other cells use the invariant text.
            builder.AppendLine(string.Join('\t',
                row.Select(cell => Clean(Number(cell) is { } number
                    ? number.ToString("R", CultureInfo.InvariantCulture)
                    : Text(cell, CultureInfo.InvariantCulture)))));
        }
        return builder.ToString();
    }

    /// <summary>A markdown table the assistant can drop into its reply.</summary>
    public string ToMarkdown(CultureInfo culture)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"| {string.Join(" | ", Columns.Select(EscapeMarkdown))} |");
        // The separator needs one cell per column, or markdown renderers will not treat the block
        // as a table.
        builder.AppendLine($"|{string.Concat(Columns.Select(_ => " --- |"))}");
        foreach (var row in Rows)
        {
            // Rows are written as they come, so a row shorter or longer than the header still
            // yields a line with its own cell count.
            builder.AppendLine(
                $"| {string.Join(" | ", row.Select(cell => EscapeMarkdown(Text(cell, culture))))} |");
        }
        return builder.ToString();
    }

    private static string FormatNumber(double number, CultureInfo culture)
    {
        // Very large magnitudes and nonzero ones below 0.001 switch to four significant digits, so
        // 1234567 shows as 1.235E+06 and 0.0001234 as 0.0001234; zero and everything between keep
        // the fixed format.
        if (Math.Abs(number) is >= 1_000_000 or > 0 and < 0.001)
            return number.ToString("G4", culture);
        // Rounds to four decimals and drops trailing zeros, so 3.14159 shows as 3.1416 and 2.5000
        // as 2.5.
        return Math.Round(number, 4).ToString("0.####", culture);
    }

    /// <summary>
    /// Tabs and line breaks would split a cell across columns or rows, so each becomes a space.
    /// </summary>
    private static string Clean(string text) => text.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>
    /// Cleaning comes first because a line break cannot live inside a markdown table row, and an
    /// unescaped pipe would start a new column.
    /// </summary>
    private static string EscapeMarkdown(string text) => Clean(text).Replace("|", @"\|");
}

/// <summary>What kind of chart the assistant draws.</summary>
public enum AiChartKind
{
    Bar,
    Line,
    Scatter,
    Histogram,
    Box
}

/// <summary>The axis a marker value lies on.</summary>
public enum AiChartAxis
{
    X,
    Y
}

/// <summary>What a marker line stands for, which sets its colour.</summary>
public enum AiChartMarkerKind
{
    Limit,
    Warning,
    Target,
    Mean
}
