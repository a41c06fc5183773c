/*
 * Exports one small report to CSV and to Excel and reads the output back. The rows cover a text
 * cell with a semicolon and quotes, a number shown with two decimals and a fill colour, a row
 * shorter than the columns, a NaN number, and a row with one cell more than there are columns.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using Jalsavo.Vault.TabularExport;
using Jalsavo.Vault.TabularExport.Model;

namespace Vault.Tests;

public class TabularExportTests
{
    private static TabularReport Report() => new()
    {
        Title = "Gloss: panel [A]",
        Columns =
        [
            new TabularColumn { Id = "name", Header = "Name" },
            new TabularColumn { Id = "gloss", Header = "Gloss", Unit = "GU", DataType = TabularDataType.Number, DecimalPlaces = 2 },
            new TabularColumn { Id = "ok", Header = "OK", DataType = TabularDataType.Boolean },
        ],
        Rows =
        [
            new TabularRow { Cells = [new TabularCell("a;b \"x\""), new TabularCell(87.256, "#ff0000"), new TabularCell(true)] },
            new TabularRow { Cells = [new TabularCell("short row")] },
            new TabularRow { Cells = [new TabularCell("nan"), new TabularCell(double.NaN), new TabularCell(false), new TabularCell("dropped")] },
        ],
    };

    [Fact]
    public async Task Csv_export_writes_each_cell_with_delimiter_decimal_comma_and_quoting()
    {
        using var stream = new MemoryStream();
        // The German culture defaults give a semicolon delimiter and a decimal comma; the with
        // expression sets UTF-8 so the bytes decode back exactly as written.
        var options = CsvExportOptions.CultureDefaults(CultureInfo.GetCultureInfo("de-DE")) with { Encoding = CsvFileEncoding.Utf8 };
        await new CsvTabularExporter().ExportAsync(Report(), stream, options);

        var lines = Encoding.UTF8.GetString(stream.ToArray()).Split("\r\n");
        // The value 87.256 rounds to two places as 87,26. The short row is padded with empty
        // cells, NaN is written empty and the surplus fourth cell is dropped. The output ends with
        // a line break, hence the final empty string.
        Assert.Equal(
            ["Name;Gloss [GU];OK", "\"a;b \"\"x\"\"\";87,26;true", "short row;;", "nan;;false", ""],
            lines);
        Assert.Equal(CsvDecimalSeparator.Dot, CsvExportOptions.CultureDefaults(CultureInfo.InvariantCulture).DecimalSeparator);
    }

    [Fact]
    public async Task Excel_export_writes_typed_cells_header_and_colours()
    {
        using var stream = new MemoryStream();
        await new ExcelTabularExporter().ExportAsync(Report(), stream, new ExcelExportOptions());

        stream.Position = 0;
        using var workbook = new XLWorkbook(stream);
        var sheet = workbook.Worksheet(1);
        // The colon and the square brackets, which sheet names cannot contain, become underscores.
        Assert.Equal("Gloss_ panel _A_", sheet.Name);
        Assert.Equal("Name", sheet.Cell(1, 1).GetString());
        Assert.Equal("Gloss [GU]", sheet.Cell(1, 2).GetString());
        Assert.True(sheet.Cell(1, 1).Style.Font.Bold);
        Assert.Equal("a;b \"x\"", sheet.Cell(2, 1).GetString());
        // The cell keeps the full value 87.256; the two decimal places exist only in its number
        // format.
        Assert.Equal(87.256, sheet.Cell(2, 2).GetDouble());
        Assert.Equal("0.00", sheet.Cell(2, 2).Style.NumberFormat.Format);
        Assert.Equal(XLColor.FromHtml("#ff0000"), sheet.Cell(2, 2).Style.Fill.BackgroundColor);
        Assert.True(sheet.Cell(2, 3).GetBoolean());
        Assert.True(sheet.Cell(3, 2).IsEmpty());
        Assert.True(sheet.Cell(4, 2).IsEmpty());
        Assert.False(sheet.Cell(4, 3).GetBoolean());
        // The surplus fourth cell gets no column in the sheet.
        Assert.True(sheet.Cell(4, 4).IsEmpty());
        Assert.True(sheet.AutoFilter.IsEnabled);
    }

    [Fact]
    public async Task Cancelled_excel_export_writes_nothing()
    {
        using var stream = new MemoryStream();
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ExcelTabularExporter().ExportAsync(Report(), stream, new ExcelExportOptions(), cancellation.Token));
        // Cancelling before the export starts leaves the stream empty.
        Assert.Equal(0, stream.Length);
    }
}
