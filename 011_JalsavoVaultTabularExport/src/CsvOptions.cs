/*
 * Lists the CSV delimiter, decimal separator and UTF-8 encoding choices.
 */
namespace Jalsavo.Vault.TabularExport;

public enum CsvDelimiter
{
    Semicolon,
    Tab,
    Comma,
}

public enum CsvDecimalSeparator
{
    Dot,
    Comma,
}

public enum CsvFileEncoding
{
    Utf8,
    Utf8Bom,
}
