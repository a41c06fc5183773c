/*
 * Builds an xlsx workbook in memory with ClosedXML on a thread-pool task and then saves it to the
 * caller's stream. Its one worksheet is named from the sanitized report title. Row 1 holds the
 * bold, grey-filled headers, and data starts on row 2. Cells get native numbers, booleans and
 * dates, with number formats taken from each column's DecimalPlaces. Filter, frozen header and
 * column widths are applied only after all rows are written.
 */
using ClosedXML.Excel;
using Jalsavo.Vault.TabularExport.Model;

namespace Jalsavo.Vault.TabularExport;

public sealed class ExcelTabularExporter : ITabularExporter<ExcelExportOptions> {
    /// <summary>
    /// Widths are measured from worksheet rows 1 to min(rows + 1, 100), which is the header plus at
    /// most 99 data rows.
    /// </summary>
    private const int WidthProbeRows = 100;

    public string FileExtension => "xlsx";

    /// <summary>
    /// The token is also passed to Task.Run, so a token that is already cancelled stops the work
    /// before it starts.
    /// </summary>
    public Task ExportAsync(TabularReport report, Stream target, ExcelExportOptions options, CancellationToken cancellationToken = default)
        => Task.Run(() => Export(report, target, options, cancellationToken), cancellationToken);

    private static void Export(TabularReport report, Stream target, ExcelExportOptions options, CancellationToken cancellationToken) {
        using var workbook = new XLWorkbook();
        var worksheet = workbook.AddWorksheet(SanitizeSheetName(report.Title));
        WriteHeader(worksheet, report, options);
        for (var index = 0; index < report.Rows.Count; index++) {
            cancellationToken.ThrowIfCancellationRequested();
            // Plus 2: the worksheet is 1-based and row 1 is the header.
            WriteRow(worksheet, report, report.Rows[index], index + 2, options);
        }

        if (report.Columns.Count > 0) {
            // Spans the header and all data rows. Example: 3 rows and 4 columns give A1:D4.
            var range = worksheet.Range(1, 1, report.Rows.Count + 1, report.Columns.Count);
            // The filter is set only when at least one data row exists.
            if (options.AutoFilter && report.Rows.Count > 0) range.SetAutoFilter();
            if (options.FreezeHeaderRow) worksheet.SheetView.FreezeRows(1);
            worksheet.Columns(1, report.Columns.Count).AdjustToContents(1, Math.Min(report.Rows.Count + 1, WidthProbeRows));
        }

        workbook.SaveAs(target);
    }

    private static void WriteHeader(IXLWorksheet worksheet, TabularReport report, ExcelExportOptions options) {
        for (var c = 0; c < report.Columns.Count; c++) {
            var column = report.Columns[c];
            var text = options.IncludeUnitsInHeader && !string.IsNullOrWhiteSpace(column.Unit) ? $"{column.Header} [{column.Unit}]" : column.Header;
            worksheet.Cell(1, c + 1).SetValue(text);
        }

        if (report.Columns.Count > 0) {
            var headerRange = worksheet.Range(1, 1, 1, report.Columns.Count);
            headerRange.Style.Font.SetBold();
            headerRange.Style.Fill.SetBackgroundColor(XLColor.FromHtml("#e8e8e8"));
        }
    }

    private static void WriteRow(IXLWorksheet worksheet, TabularReport report, TabularRow row, int worksheetRow, ExcelExportOptions options) {
        for (var c = 0; c < report.Columns.Count; c++) {
            var column = report.Columns[c];
            // Missing cells are written as TabularCell.Empty, and cells beyond the last column are
            // ignored.
            var cell = c < row.Cells.Count ? row.Cells[c] : TabularCell.Empty;
            var xlCell = worksheet.Cell(worksheetRow, c + 1);
            SetCellValue(xlCell, cell.Value, column, options.TimeFormat);
            // FillColor is parsed as an HTML colour, in the same form as the header's #e8e8e8.
            if (options.ApplyCellColors && cell.FillColor is not null) xlCell.Style.Fill.SetBackgroundColor(XLColor.FromHtml(cell.FillColor));
        }
    }

    private static void SetCellValue(IXLCell cell, object? value, TabularColumn column, TabularTimeFormat timeFormat) {
        switch (value) {
            case null:
                return;
            // NaN and infinities fall through to the next case and leave the cell blank.
            case double number when double.IsFinite(number):
                cell.SetValue((XLCellValue)number);
                ApplyNumberFormat(cell, column);
                break;
            case double:
                break;
            case float number:
                // Widening to double and calling again gives floats the same finite check and
                // format.
                SetCellValue(cell, (double) number, column, timeFormat);
                break;
            case int number:
                cell.SetValue(number);
                ApplyNumberFormat(cell, column);
                break;
            case long number:
                cell.SetValue(number);
                ApplyNumberFormat(cell, column);
                break;
            case bool boolean:
                cell.SetValue(boolean);
                break;
            case DateTimeOffset timestamp:
                // Excel cells have no offset. The value is stored as UTC or local wall-clock time
                // according to timeFormat, and the offset is dropped.
                cell.SetValue(timeFormat == TabularTimeFormat.Iso8601Utc ? timestamp.UtcDateTime : timestamp.ToLocalTime().DateTime);
                cell.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                break;
            case DateTime dateTime:
                // A DateTime of Unspecified kind is read as local time, as in the CSV export.
                SetCellValue(cell, new DateTimeOffset(dateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dateTime, DateTimeKind.Local) : dateTime), column, timeFormat);
                break;
            default:
                // Unlike the CSV path, this text comes from ToString with no culture argument.
                cell.SetValue(value.ToString() ?? "");
                break;
        }
    }

    private static void ApplyNumberFormat(IXLCell cell, TabularColumn column) {
        // Example: 3 decimals give 0.000, and 0 or fewer give 0.
        if (column.DecimalPlaces is { } decimals) cell.Style.NumberFormat.Format = decimals <= 0 ? "0" : "0." + new string('0', decimals);
    }

    internal static string SanitizeSheetName(string title) {
        // Excel's forbidden sheet-name characters become underscores before trimming, so A/B: C
        // becomes A_B_ C.
        var sanitized = new string(title.Select(c => c is '*' or '/' or ':' or '?' or '[' or ']' or '\\' ? '_' : c).ToArray()).Trim();
        if (sanitized.Length == 0) return "Export";
        // Excel limits sheet names to 31 characters.
        return sanitized.Length > 31 ? sanitized[..31] : sanitized;
    }
}
