namespace Zalralix.Helpers;

using System.Globalization;
using Schema;

/// <summary>Table rows as text for the clipboard: tab-separated cells, optionally under a header line.</summary>
public static class ClipboardText
{
    public static string Row(IReadOnlyList<(string Name, Metric Metric, object? Value)> cells, bool addHeader, CultureInfo culture)
    {
        var values = string.Join("\t", cells.Select(cell => Clean(cell.Value?.ToString(cell.Metric, culture) ?? "")));
        return addHeader
            ? string.Join("\t", cells.Select(cell => Clean(cell.Name))) + Environment.NewLine + values
            : values;
    }

    // A tab or line break inside a cell would split it, so each becomes a space.
    static string Clean(string text) => text.Replace('\t', ' ').ReplaceLineEndings(" ");
}
