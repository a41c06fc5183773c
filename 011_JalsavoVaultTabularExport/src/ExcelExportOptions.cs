/*
 * Settings for the Excel export; every switch defaults to on, and times default to local ISO 8601.
 */
namespace Jalsavo.Vault.TabularExport;

/// <summary>Options of the Excel export.</summary>
public record ExcelExportOptions {
    public TabularTimeFormat TimeFormat { get; init; } = TabularTimeFormat.Iso8601Local;
    public bool IncludeUnitsInHeader { get; init; } = true;
    public bool ApplyCellColors { get; init; } = true;
    public bool FreezeHeaderRow { get; init; } = true;
    public bool AutoFilter { get; init; } = true;
}
