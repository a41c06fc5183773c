/*
 * A cell value with an optional fill colour; Empty holds null.
 */
namespace Jalsavo.Vault.TabularExport.Model;

public record TabularCell(object? Value, string? FillColor = null)
{
    public static readonly TabularCell Empty = new TabularCell(Value: null);
}
