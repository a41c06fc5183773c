/*
 * Writes a report as delimited text to the caller's stream: one header line built from the
 * columns, then one line per row. Each cell is turned into text by its runtime type. Numbers use a
 * copy of the invariant culture whose only change is the chosen decimal separator. Every field is
 * quoted when needed before the fields are joined with the delimiter.
 */
using System.Globalization;
using System.Text;
using Jalsavo.Vault.TabularExport.Model;

namespace Jalsavo.Vault.TabularExport;

public sealed class CsvTabularExporter : ITabularExporter<CsvExportOptions> {
    public string FileExtension => "csv";

    public async Task ExportAsync(TabularReport report, Stream target, CsvExportOptions options, CancellationToken cancellationToken = default) {
        var delimiter = ToDelimiterChar(options.Delimiter);
        var culture = BuildCulture(options.DecimalSeparator);
        var encoding = ToEncoding(options.Encoding);
        // leaveOpen keeps the caller's stream open when the writer is disposed, which flushes it.
        // Lines always end in CRLF, whatever the platform.
        await using var writer = new StreamWriter(target, encoding, leaveOpen: true) { NewLine = "\r\n" };
        await writer.WriteLineAsync(BuildLine(report.Columns.Select(column => HeaderText(column, options.IncludeUnitsInHeader)), delimiter));
        foreach (var row in report.Rows) {
            cancellationToken.ThrowIfCancellationRequested();
            // The loop runs over the columns, not the cells. A short row gets empty fields, and
            // cells beyond the last column are dropped.
            var fields = report.Columns.Select((column, index) => FormatValue(index < row.Cells.Count ? row.Cells[index].Value : null, column, culture, options.TimeFormat));
            await writer.WriteLineAsync(BuildLine(fields, delimiter));
        }
    }

    private static string HeaderText(TabularColumn column, bool includeUnit) => includeUnit && !string.IsNullOrWhiteSpace(column.Unit) ? $"{column.Header} [{column.Unit}]" : column.Header;

    private static string BuildLine(IEnumerable<string> fields, char delimiter) => string.Join(delimiter, fields.Select(field => Escape(field, delimiter)));

    /// <summary>
    /// Quotes a field holding the delimiter, a quote, CR or LF, and doubles inner quotes. Example:
    /// 5"x becomes "5""x". With the Comma separator and the Comma delimiter, 1,5 becomes "1,5".
    /// </summary>
    private static string Escape(string field, char delimiter) => field.Contains(delimiter) || field.Contains('"') || field.Contains('\r') || field.Contains('\n')
        ? "\"" + field.Replace("\"", "\"\"") + "\""
        : field;

    /// <summary>
    /// A DateTime of Unspecified kind is read as local time before formatting.
    /// </summary>
    internal static string FormatValue(object? value, TabularColumn column, CultureInfo culture, TabularTimeFormat timeFormat) => value switch {
        null => "",
        double number => FormatNumber(number, column, culture),
        float number => FormatNumber(number, column, culture),
        int number => number.ToString(culture),
        long number => number.ToString(culture),
        bool boolean => boolean ? "true" : "false",
        DateTimeOffset timestamp => FormatTimestamp(timestamp, timeFormat),
        DateTime dateTime => FormatTimestamp(new DateTimeOffset(dateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dateTime, DateTimeKind.Local) : dateTime), timeFormat),
        _ => Convert.ToString(value, culture) ?? "",
    };

    private static string FormatNumber(double value, TabularColumn column, CultureInfo culture) {
        // NaN and both infinities become empty fields.
        if (!double.IsFinite(value)) return "";
        // Example: DecimalPlaces 2, value 3.14159 and the Comma separator give 3,14.
        return column.DecimalPlaces is { } decimals ? value.ToString($"F{decimals}", culture) : value.ToString(culture);
    }

    /// <summary>
    /// Any format other than Iso8601Utc writes local time with its offset, such as +02:00.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset value, TabularTimeFormat timeFormat) => timeFormat switch {
        TabularTimeFormat.Iso8601Utc => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        _ => value.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
    };

    internal static CultureInfo BuildCulture(CsvDecimalSeparator decimalSeparator) {
        // The clone is needed because InvariantCulture is read-only.
        var culture = (CultureInfo) CultureInfo.InvariantCulture.Clone();
        if (decimalSeparator == CsvDecimalSeparator.Comma) culture.NumberFormat.NumberDecimalSeparator = ",";
        return culture;
    }

    /// <summary>
    /// Semicolon is the fallback for any other value.
    /// </summary>
    private static char ToDelimiterChar(CsvDelimiter delimiter) => delimiter switch {
        CsvDelimiter.Tab => '\t',
        CsvDelimiter.Comma => ',',
        _ => ';',
    };

    /// <summary>
    /// Only Utf8Bom writes the byte order mark.
    /// </summary>
    private static Encoding ToEncoding(CsvFileEncoding encoding) => encoding switch {
        CsvFileEncoding.Utf8Bom => new UTF8Encoding(encoderShouldEmitUTF8Identifier: true),
        _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
    };
}
