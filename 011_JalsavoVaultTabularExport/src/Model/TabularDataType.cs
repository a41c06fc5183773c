/*
 * Value kinds a column can declare; TabularColumn defaults to Text.
 */
namespace Jalsavo.Vault.TabularExport.Model;

public enum TabularDataType
{
    Text,
    Number,
    Boolean,
    DateTime
}
