using System.Globalization;

namespace Jalsavo.Vault.TabularExport;

/// <summary>Options of the CSV export.</summary>
public record CsvExportOptions {
    /// <summary>
    /// Default value is Semicolon and Dot, the first enum members.
    /// </summary>
    public CsvDelimiter Delimiter { get; init; }
    public CsvDecimalSeparator DecimalSeparator { get; init; }
    public TabularTimeFormat TimeFormat { get; init; } = TabularTimeFormat.Iso8601Local;
    public CsvFileEncoding Encoding { get; init; } = CsvFileEncoding.Utf8Bom;
    public bool IncludeUnitsInHeader { get; init; } = true;

    /// <summary>Derives the defaults from the given culture: semicolon delimited, with comma decimals when the culture uses comma as decimal separator.</summary>
    public static CsvExportOptions CultureDefaults(CultureInfo? culture = null) {
        // Falls back to the current thread culture when none is given.
        culture ??= CultureInfo.CurrentCulture;
        // Semicolon is always chosen so comma decimals never collide with the delimiter.
        var commaDecimal = culture.NumberFormat.NumberDecimalSeparator == ",";
        return new CsvExportOptions { DecimalSeparator = commaDecimal ? CsvDecimalSeparator.Comma : CsvDecimalSeparator.Dot, Delimiter = CsvDelimiter.Semicolon };
    }
}
