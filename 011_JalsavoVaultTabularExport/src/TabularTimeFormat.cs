/*
 * Selects between the UTC and local ISO 8601 time-format options.
 */
namespace Jalsavo.Vault.TabularExport;

public enum TabularTimeFormat
{
    Iso8601Utc,
    Iso8601Local,
}
