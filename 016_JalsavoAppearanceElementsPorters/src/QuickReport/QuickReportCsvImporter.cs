using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Devices.QuickReport;

/// <summary>
/// Imports the CSV export of Quick Report, turning every row of the file into a separate
/// measurement.
/// </summary>
public class QuickReportCsvImporter : IImporter
{
    private static readonly char[] Delimiters = [';', '\t', ','];

    /// <summary>Multi curve value columns are written as <c>G{curve}-{angle}</c>.</summary>
    private static readonly Regex CurveColumn = new(@"^G([A-Z]+)-(-?\d+(?:[.,]\d+)?)$", RegexOptions.Compiled);

    /// <summary>A measured number in the decimal comma culture, such as <c>0,924</c>.</summary>
    private static readonly Regex DecimalComma = new(@"^-?\d+,\d+$", RegexOptions.Compiled);

    private static readonly Lazy<Dictionary<string, string>> KeysByLabel = new(() =>
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, labels) in QuickReportLabels.Measurement)
        {
            foreach (string label in labels)
            {
                // When a label is listed under several keys, the first one seen is kept instead of
                // throwing.
                map.TryAdd(label, key);
            }
        }

        return map;
    });

    private static readonly Lazy<Dictionary<string, string>> UnitsByLabel = new(() =>
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (unit, labels) in QuickReportLabels.Unit)
        {
            foreach (string label in labels)
            {
                // When a label is listed under several units, the first one seen is kept.
                map.TryAdd(label, unit);
            }
        }

        return map;
    });

    /// <summary>The leading columns every QR group export starts with, in this order.</summary>
    private static readonly ColumnKind[] FixedColumns =
    [
        ColumnKind.LocalId,
        ColumnKind.Name,
        ColumnKind.Device,
        ColumnKind.SerialNumber,
        ColumnKind.Timestamp,
    ];

    /// <summary>How one column of the file is used, resolved from its header label once up front.</summary>
    private enum ColumnKind
    {
        LocalId,
        Name,
        Device,
        SerialNumber,
        Timestamp,

        /// <summary>A measured quantity or an index.</summary>
        Value,

        /// <summary>One angle of a multi curve measurement.</summary>
        Curve,

        /// <summary>A column without a header label.</summary>
        Ignored,
    }

    private sealed record Column(
        ColumnKind Kind,
        string Key = "",
        string? Unit = null,
        string? Curve = null,
        double X = 0);

    /// <summary>Tells whether the data is a Quick Report CSV export.</summary>
    public static bool IsQuickReportCsv(byte[] data)
    {
        // The whole buffer is decoded just to reach the first non-blank line.
        string? head = FirstLine(Decode(data));
        return head != null && ParseHeader(head, out _, out _);
    }

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        string text = Decode(data);

        string? head = FirstLine(text);
        if (head == null || !ParseHeader(head, out char delimiter, out var columns))
        {
            throw new IOException("File is not a Quick Report CSV export.");
        }

        // Rows whose cells are all blank are dropped before any parsing, and the first remaining
        // row is the header.
        var rows = ReadRows(text, delimiter)
            .Where(row => row.Any(cell => cell.Trim().Length > 0))
            .Skip(1)
            .ToList();

        // A decimal comma is only possible when the delimiter is not a comma, because a comma
        // inside a value would otherwise have split the cell. One matching Value or Curve cell
        // anywhere in the file switches every row to decimal comma reading.
        bool decimalComma = delimiter != ','
            && rows.Any(row => row.Where((cell, i) =>
                i < columns.Count
                && columns[i].Kind is ColumnKind.Value or ColumnKind.Curve
                && DecimalComma.IsMatch(cell.Trim())).Any());

        var results = new List<ImportResult>();
        var measurements = new List<MeasurementComponentMetaTuple>();

        foreach (string[] row in rows)
        {
            // A failing row is logged and reported on its own, and the remaining rows are still
            // imported.
            try
            {
                var tuple = QuickReportTuples.Build(Read(row, columns, decimalComma));
                measurements.Add(tuple);
                results.Add(new ImportResult
                {
                    MeasurementIdentifier = tuple.Meta.SourceIdentifier,
                    Successful = true,
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Quick Report CSV import of a row failed.");
                results.Add(new ImportResult
                {
                    MeasurementIdentifier = string.Join("|", row.Take(FixedColumns.Length)),
                    Successful = false,
                    Exception = ex,
                    ErrorMessage = ex.Message,
                });
            }
        }

        return Task.FromResult(new ImportPayload
        {
            Results = results,
            Measurements = measurements,
        });
    }

    private static QuickReportMeasurement Read(string[] row, List<Column> columns, bool decimalComma)
    {
        string Cell(ColumnKind kind)
        {
            int i = columns.FindIndex(c => c.Kind == kind);
            // A column that is missing, or a row too short to reach it, reads as an empty string.
            return i >= 0 && i < row.Length ? row[i].Trim() : "";
        }

        string timestamp = Cell(ColumnKind.Timestamp);
        if (decimalComma)
        {
            // In decimal comma files the fractional seconds of the timestamp may carry a comma, so
            // it is turned into a dot before the invariant culture parse.
            timestamp = timestamp.Replace(',', '.');
        }

        // A timestamp that cannot be parsed leaves the measurement undated rather than failing the
        // row. A timestamp without an offset is taken as UTC.
        DateTimeOffset? captured = DateTimeOffset.TryParse(
            timestamp,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var value)
            ? value
            : null;

        var measurement = new QuickReportMeasurement
        {
            Name = Cell(ColumnKind.Name),
            Device = Cell(ColumnKind.Device) is { Length: > 0 } device ? device : null,
            SerialNumber = Cell(ColumnKind.SerialNumber) is { Length: > 0 } serial ? serial : null,
            Timestamp = captured,
            GroupLabel = Cell(ColumnKind.LocalId) is { Length: > 0 } local ? local : null,
            FallbackId = string.Join("|", row),
        };

        // Multi curve cells hold one reading per angle. A row may be shorter than the header,
        // so only the cells it actually has are read.
        var curves = new Dictionary<string, List<(double Angle, double Value)>>();

        // Cells beyond the header's column count are ignored, as are empty cells.
        for (int i = 0; i < columns.Count && i < row.Length; i++)
        {
            string cell = row[i].Trim();
            if (cell.Length == 0)
            {
                continue;
            }

            // Only cells shaped like a decimal comma number are rewritten, so text values keep
            // their commas. For example, 0,924 becomes 0.924.
            if (decimalComma && DecimalComma.IsMatch(cell))
            {
                cell = cell.Replace(',', '.');
            }

            var column = columns[i];
            switch (column.Kind)
            {
                case ColumnKind.Value:
                    measurement.Values.Add((column.Key, ToMicrometres(column, cell)));
                    break;
                case ColumnKind.Curve:
                    // A curve cell that is not a number is skipped, and the rest of its curve is
                    // kept.
                    if (double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double reading))
                    {
                        if (!curves.TryGetValue(column.Curve!, out var points))
                        {
                            curves[column.Curve!] = points = [];
                        }

                        points.Add((column.X, reading));
                    }

                    break;
            }
        }

        // Curves are added in order of curve name, so their order does not depend on column order.
        // Points within a curve stay in column order.
        foreach ((_, var points) in curves.OrderBy(pair => pair.Key))
        {
            measurement.Curves.Add((null, points));
        }

        return measurement;
    }

    /// <summary>
    /// Converts a thickness value to micrometres using the unit given in its header. Any other
    /// value, or one that is not a number, is returned as it stands.
    /// </summary>
    private static string ToMicrometres(Column column, string cell)
    {
        // Only the thickness key is converted. A non-numeric thickness is returned unchanged.
        if (!column.Key.Equals("thickness", StringComparison.OrdinalIgnoreCase)
            || !double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return cell;
        }

        // The unit is matched case-sensitively against these names, and any other unit is taken as
        // already in micrometres. For example, 0.05 mm gives 50 and 2 mil gives 50.8.
        double factor = column.Unit switch
        {
            "mm" => 1000.0,
            "mil" or "mils" => 25.4,
            "inch" => 25400.0,
            _ => 1.0,
        };

        // The round-trip format with the invariant culture keeps a dot decimal and full precision
        // in the stored string.
        return (value * factor).ToString("R", CultureInfo.InvariantCulture);
    }

    private static bool ParseHeader(string header, out char delimiter, out List<Column> columns)
    {
        // Semicolon and tab are tried before comma. The first delimiter whose header yields the
        // five fixed columns in order wins. If none does, the data is not treated as a Quick
        // Report export.
        foreach (char candidate in Delimiters)
        {
            var parsed = SplitRow(header, candidate).Select(ParseColumn).ToList();
            if (parsed.Count < FixedColumns.Length
                || !FixedColumns.Select((kind, index) => parsed[index].Kind == kind).All(match => match))
            {
                continue;
            }

            delimiter = candidate;
            columns = parsed;
            return true;
        }

        delimiter = default;
        columns = [];
        return false;
    }

    private static Column ParseColumn(string header)
    {
        string label = header.Trim();
        if (label.Length == 0)
        {
            return new Column(ColumnKind.Ignored);
        }

        var curve = CurveColumn.Match(label);
        if (curve.Success && double.TryParse(
            curve.Groups[2].Value.Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double angle))
        {
            // The angle may be written with a comma, so GA-12,5 gives curve A at angle 12.5.
            return new Column(ColumnKind.Curve, Curve: curve.Groups[1].Value, X: angle);
        }

        string key = Key(label, out string? unit);
        return key switch
        {
            "localId" => new Column(ColumnKind.LocalId),
            "name" => new Column(ColumnKind.Name),
            "device" => new Column(ColumnKind.Device),
            "serialNumber" => new Column(ColumnKind.SerialNumber),
            "timestamp" => new Column(ColumnKind.Timestamp),
            _ => new Column(ColumnKind.Value, key, unit),
        };
    }

    /// <summary>
    /// Resolves a header to its key. A header that is not known as a whole is read as a label
    /// and its unit joined by the last slash.
    /// </summary>
    private static string Key(string header, out string? unit)
    {
        unit = null;

        if (Lookup(header) is { } whole)
        {
            return whole;
        }

        // A header such as Gloss / GU splits at the last slash into the label Gloss and the unit
        // GU. A slash in the first position is not treated as a split.
        int split = header.LastIndexOf('/');
        if (split > 0)
        {
            string head = header[..split].Trim();
            string tail = header[(split + 1)..].Trim();

            if (Lookup(head) is { } key)
            {
                // A known unit label is mapped to its unit name, and an unknown one is kept as
                // written.
                unit = UnitsByLabel.Value.GetValueOrDefault(tail) ?? tail;
                return key;
            }

            // Nothing keyed matches, so the label before the slash is used as the key.
            unit = tail;
            return head;
        }

        return header;
    }

    private static string? Lookup(string label)
    {
        // The Measurement. prefix names the key directly, so Measurement.haze gives haze without
        // consulting the label table.
        if (label.StartsWith("Measurement.", StringComparison.Ordinal))
        {
            return label["Measurement.".Length..];
        }

        return KeysByLabel.Value.GetValueOrDefault(label);
    }

    /// <summary>
    /// Decodes the text as UTF-8, skipping a byte order mark, and falls back to Windows-1252
    /// when the bytes are not valid UTF-8.
    /// </summary>
    private static string Decode(byte[] data)
    {
        // A UTF-8 byte order mark is stripped so that it does not end up in the first header
        // label.
        if (data is [0xEF, 0xBB, 0xBF, ..])
        {
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);
        }

        try
        {
            // Strict decoding makes invalid UTF-8 throw, and that is what triggers the
            // Windows-1252 fallback.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(data);
        }
        catch (DecoderFallbackException ex)
        {
            Log.Information(ex, "Quick Report CSV is not UTF-8; decoding as Windows-1252.");
            // Code page 1252 is only available once the code pages provider has been registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252).GetString(data);
        }
    }

    private static string? FirstLine(string text)
    {
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } line)
        {
            if (line.Trim().Length > 0)
            {
                return line;
            }
        }

        return null;
    }

    private static string[] SplitRow(string line, char delimiter) =>
        ReadRows(line, delimiter).FirstOrDefault() ?? [];

    /// <summary>
    /// Reads the text row by row, keeping a delimiter, line break or quote inside a quoted cell
    /// where it stands rather than mistaking it for structure.
    /// </summary>
    private static IEnumerable<string[]> ReadRows(string text, char delimiter)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted cell stands for one literal quote.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else if (i + 1 >= text.Length || text[i + 1] == delimiter || text[i + 1] is '\n' or '\r')
                    {
                        quoted = false;
                    }
                    else
                    {
                        cell.Append('"');
                    }
                }
                else
                {
                    cell.Append(c);
                }

                continue;
            }

            // A quote opens quoting only at the very start of a cell. A quote anywhere else is an
            // ordinary character.
            if (c == '"' && cell.Length == 0)
            {
                quoted = true;
            }
            else if (c == delimiter)
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else if (c is '\n' or '\r')
            {
                // CRLF counts as a single line break, so Windows line endings do not produce extra
                // empty rows.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                cells.Add(cell.ToString());
                cell.Clear();
                yield return [.. cells];
                cells.Clear();
            }
            else
            {
                cell.Append(c);
            }
        }

        // A last line without a trailing line break is still returned. Text that ends in a line
        // break yields no extra empty row.
        if (cell.Length > 0 || cells.Count > 0)
        {
            cells.Add(cell.ToString());
            yield return [.. cells];
        }
    }
}
