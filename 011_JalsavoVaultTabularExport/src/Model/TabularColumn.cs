/*
 * Describes a column: required Id and Header, optional Unit and decimal places, and a data type
 * defaulting to Text.
 */
namespace Jalsavo.Vault.TabularExport.Model;

public record TabularColumn
{
    public required string Id { get; init; }

    public required string Header { get; init; }

    public string? Unit { get; init; }

    public TabularDataType DataType { get; init; } = TabularDataType.Text;

    public int? DecimalPlaces { get; init; }
}
