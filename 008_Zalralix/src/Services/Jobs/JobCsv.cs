using System.Globalization;
using System.Text;
using Zalralix.Porters;

namespace Zalralix.Services.Jobs;

/// <summary>Shared CSV mechanics of the job exporters — the only place that knows the
/// quoting and date rules. Numbers are written in the export culture with ten
/// significant digits.</summary>
internal static class JobCsv
{
    /// <summary>The <c>;</c> List separator of German and Austrian Excel parses the file into
    /// columns on opening; <c>,</c> stays wherever the comma is the default.</summary>
    public static string Separator(CultureInfo culture) =>
        culture.NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";

    /// <summary>RFC 4180 quoting — only where the separator, a quote or a line break forces it.</summary>
    public static string Cell(string? value, string separator)
    {
        // Null and empty both become an empty cell with no quotes.
        if (string.IsNullOrEmpty(value))
            return "";

        // Quotes a cell that holds the separator, a quote or a line break, doubling inner quotes,
        // e.g. a"b becomes "a""b".
        return value.Contains(separator) || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>
    /// NaN, infinities and null become empty cells; G10 keeps ten significant digits, e.g. 1/3
    /// becomes 0.3333333333.
    /// </summary>
    public static string Number(double? value, CultureInfo culture) =>
        value is { } number && double.IsFinite(number) ? number.ToString("G10", culture) : "";

    /// <summary>
    /// Converts to local time and formats it the same way in every culture; the offset is not
    /// written.
    /// </summary>
    public static string Time(DateTimeOffset? value) =>
        value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Ends every line with CRLF as RFC 4180 does, and quotes each cell against the same separator.
    /// </summary>
    public static void Line(StringBuilder builder, string separator, IEnumerable<string> cells) =>
        builder.Append(string.Join(separator, cells.Select(cell => Cell(cell, separator)))).Append("\r\n");
}
