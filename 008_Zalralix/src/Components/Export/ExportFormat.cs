namespace Zalralix.Components.Export;

/// <summary>
/// What the Flexible Export writes.
/// </summary>
public enum ExportFormat
{
    /// <summary>
    /// Zero value, so an unset format means PDF.
    /// </summary>
    Pdf,
    Excel,
    Csv
}
