using System.Globalization;
using System.Linq;
using Jalsavo.AppearanceElements.Porters.Devices.Res;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;

namespace Jalsavo.AppearanceElements.Porters.Devices.Tams;

/// <summary>
/// Imports the CSV export of a TAMS instrument, turning every row of it into
/// its own measurement.
/// </summary>
/// <remarks>
/// The layout: seven leading columns (TAMS serial number, date, surface and
/// algorithm types, batch, count, abs), then the measurement columns the
/// algorithm produces, then a fixed trailing block (software warning,
/// instrument and surface orientation, the unique comparison ID and the car
/// serial number), then further columns kept by their header. Every data
/// column is found by its own name.
/// </remarks>
public class TamsInstrumentCsvImporter : IImporter
{
    /// <summary>
    /// The columns every measurement row begins with. When these appear in this order in the first line, the file is a TAMS instrument result file.
    /// </summary>
    private static readonly string[] Leading =
    [
        "TAMS_serial_Number", "Date_time", "Surface_type", "Algo_type", "Batch",
        "Count", "Abs",
    ];

    /// <summary>
    /// The trailing block: the software warning, the two orientations, the unique comparison ID and the car serial number. The result columns come before it.
    /// </summary>
    private static readonly string[] Trailing =
    [
        "SD_warning", "TAMS_orientation", "Surface_orientation", "UCID",
        "Car_serial_number",
    ];

    /// <summary>
    /// The measurement columns of the algorithms listed here. The columns of every other algorithm are read from the resource file.
    /// </summary>
    private static readonly Dictionary<string, string[]> FieldsByAlgorithm =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["CC_TAMS_STD"] =
            [
                "contrast", "sharpness", "sharpnessq", "waviness", "dimension",
                "quality", "harmony", "SD_contrast", "SD_sharpness",
                "SD_sharpnessq", "SD_waviness", "SD_dimension",
                "H_val_OK_delta_S_detected", "C_ref", "S_ref", "Sq_ref",
            ],
            ["EC_RM_TAMS_STD"] = ["ora", "orq", "w", "quality", "hw", "vw"],
        };

    public static bool IsTamsInstrumentCsv(byte[] data) =>
        ReadLines(data).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) is { } header &&
        Split(header).Take(Leading.Length).SequenceEqual(
            Leading, StringComparer.OrdinalIgnoreCase);

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        var lines = ReadLines(data).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        // The header check reads the bytes again and looks at the first non-blank line, the same
        // line that lines[0] holds here.
        if (lines.Count is 0 || !IsTamsInstrumentCsv(data))
            throw new IOException("File is not a TAMS instrument results CSV.");

        string[] header = Split(lines[0]);
        var results = new List<ImportResult>();
        var measurements = new List<MeasurementComponentMetaTuple>();
        // Row 0 is the header. Rows are counted from 1 in messages, so the first data row is
        // reported as row 2. Blank lines were removed before counting, so these numbers can differ
        // from the file's line numbers.
        for (int row = 1; row < lines.Count; row++)
        {
            string[] fields = Split(lines[row]);
            try
            {
                var measurement = BuildTuple(header, fields);
                measurements.Add(measurement);
                results.Add(new ImportResult
                {
                    MeasurementIdentifier = measurement.Meta.SourceIdentifier,
                    Successful = true,
                });
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(
                    exception, "TAMS instrument CSV import of row {Row} failed.", row + 1);
                results.Add(new ImportResult
                {
                    MeasurementIdentifier = $"row {row + 1}",
                    Successful = false,
                    Exception = exception,
                    ErrorMessage = $"Row {row + 1}: {exception.Message}",
                });
            }
        }

        // The work is synchronous, and the task is already complete when returned.
        return Task.FromResult(new ImportPayload { Results = results, Measurements = measurements });
    }

    private static MeasurementComponentMetaTuple BuildTuple(string[] header, string[] fields)
    {
        // Short rows read their missing cells as empty, and Keep drops empty values, so a short
        // row loses those components instead of failing.
        string Field(int index) => index < fields.Length ? fields[index] : "";

        string serial = Field(0);
        DateTimeOffset? timestamp = ParseDate(Field(1));
        string surfaceName = Field(2);
        string algorithmName = Field(3);
        string batch = Field(4);
        string count = Field(5);

        int? algorithm = AlgorithmCode(algorithmName);
        var components = new List<MeasurementComponent>();

        // Adds a metadata component under the given id, unless the value is
        // null or empty.
        void Keep(string id, object? value)
        {
            // Zero and false are kept. Only null and the empty string are dropped.
            if (value is null or "")
                return;
            components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.Metadata,
                SourceIdentifier = id,
                Name = id,
                SourceTimestamp = timestamp,
                Data = new SingleMeasurementData { Value = value },
            });
        }

        Keep("Str0001", serial);
        // LocalDateTime turns the offset back into the machine's local clock time.
        Keep("DT0001", timestamp?.LocalDateTime);
        Keep("RT_SURFACE", surfaceName);
        // A known algorithm code is written as its TAMS label, and an unknown name is written as
        // it stands.
        Keep("RT_ALGORITHM", algorithm is { } code ? TamsLabels.Algorithm(code) : algorithmName);
        // A count that is not an integer gives no RT_MEAS_ID, but the raw text is still used in
        // the identifier and the name.
        Keep("RT_MEAS_ID", int.TryParse(count, out int measurement) ? measurement : null);

        // The measurement columns of the algorithm come from the table above
        // or, failing that, from the resource file.
        string[] resultFields =
            (algorithm is { } code2 ? FieldsByAlgorithm.GetValueOrDefault(algorithmName) : null) ??
            (algorithm is { } code3 ? ResFileReader.AlgorithmFields(code3) : null) ??
            [];

        // The columns are matched on letters and digits alone, so spellings
        // that differ only in punctuation and case are one column.
        var byColumn = resultFields.ToDictionary(Normalise, field => field);

        // Data columns: everything between the leading block and the trailing
        // block, which starts at the SD_warning column.
        int warning = Array.FindIndex(
            header, name => name.Equals(Trailing[0], StringComparison.OrdinalIgnoreCase));
        // Without an SD_warning column the data columns run to the end of the header, and the
        // trailing block and the extra columns after it are not read.
        int trailingStart = warning < 0 ? header.Length : warning;
        for (int column = Leading.Length; column < trailingStart; column++)
        {
            string name = header[column];
            if (!byColumn.TryGetValue(Normalise(name), out string? field))
                continue;
            string? id = TamsResultIds.ForResult(algorithm, field);
            if (id is null)
                continue;
            // An importance filter's type column holds a number: write it as the filter's name.
            object? value = TamsResultIds.IsFilterType(id) && int.TryParse(Field(column), out int filter)
                ? TamsLabels.FilterType(filter)
                : ParseNumber(Field(column));
            Keep(id, value);
        }

        // The trailing block, in the order its columns come in.
        if (warning >= 0)
        {
            // These positions rely on the trailing columns following SD_warning in the order of
            // Trailing. Only SD_warning itself is found by name.
            Keep("RT_SD_WARNING", Field(warning));
            Keep("RT_INSTRUMENT_ORIENTATION", Field(warning + 1));
            Keep("RT_SURFACE_ORIENTATION", Field(warning + 2));
            Keep("Str0003", Field(warning + 3)); // UCID (unique comparison ID)
            Keep("Str0002", Field(warning + 4)); // car identifier

            // Whatever follows the fixed block is kept column by column: the
            // header under one id and the value under another.
            for (int column = 0, pair = warning + Trailing.Length;
                 pair < header.Length && column < TamsResultIds.Fields.Length;
                 pair++, column++)
            {
                Keep(TamsResultIds.Fields[column].Unit, header[pair]);
                Keep(TamsResultIds.Fields[column].Value, Field(pair));
            }
        }

        // Example: serial "T123", count "7" and date "2026-07-10-09-54-50" give
        // "tams:T123:7:2026-07-10-09-54-50". The raw date text is used, so one that fails to parse
        // still takes part.
        string identifier = $"tams:{serial}:{count}:{Field(1)}";
        return new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta
            {
                SourceIdentifier = identifier,
                SourceTimestamp = timestamp,
                Name = string.Concat(surfaceName, " #", count),
                Batch = string.IsNullOrWhiteSpace(batch) ? null : batch,
                ModuleName = "TAMS",
                ModuleIdentifier = string.IsNullOrWhiteSpace(serial) ? null : serial,
            },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Folder,
                SourceIdentifier = identifier,
                SourceTimestamp = timestamp,
                Components = components,
            },
        };
    }

    /// <summary>
    /// The code of the algorithm the file names, the code the result files use for the same algorithm. Null for a name that is not known.
    /// </summary>
    private static int? AlgorithmCode(string name) =>
        name.ToUpperInvariant() switch
        {
            "CC_TAMS_STD" => 1,
            "CC_RENAULT" => 2,
            "CC_WS_BANDS" => 3,
            "CC_O_ROUGH" => 4,
            "CC_CURVATURE_K" => 5,
            "CC_TEXTURE_T" => 6,
            "EC_RM_TAMS_STD" => 7,
            "EC_RM_VW_STD" => 8,
            "EC_RM_GM_STD" => 9,
            "EC_RM_O_ROUGH" => 10,
            "EC_RM_WS_BANDS" => 11,
            "EC_RM_CURVATURE_K" => 12,
            "EC_RM_TEXTURE_T" => 13,
            "EC_RM_ORI_STD" => 14,
            "EC_RM_DAIMLER" => 15,
            "IN_TAMS_STD" => 16,
            "IN_VW_STD" => 17,
            _ => null,
        };

    /// <summary>
    /// The timestamps TAMS writes: "2026-07-10-09-54-50", without the seconds, or only the date. They are taken as local time. Null when the text is not one of the forms.
    /// </summary>
    public static DateTimeOffset? ParseDate(string text)
    {
        // The formats are tried exactly, so a value such as "2026-07-10 09:54" returns null.
        if (!DateTime.TryParseExact(
                text.Trim(), new[] { "yyyy-MM-dd-HH-mm-ss", "yyyy-MM-dd-HH-mm", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value))
            return null;
        // With AssumeLocal the offset is the local offset at that moment.
        return new DateTimeOffset(value);
    }

    /// <summary>
    /// A cell as a number, or null when it holds no finite number. Culture-independent.
    /// </summary>
    private static double? ParseNumber(string text)
    {
        // NaN and infinity parse successfully but are returned as null here.
        if (!double.TryParse(
                text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
            !double.IsFinite(value))
            return null;
        return value;
    }

    /// <summary>
    /// A name with everything but letters and digits left out, in lower case, so that spellings that differ only in punctuation and case match.
    /// </summary>
    private static string Normalise(string text) =>
        new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Splits a CSV line, trimming each field and dropping the empty one a trailing comma leaves.</summary>
    private static string[] Split(string line)
    {
        // A plain comma split: quoted fields that hold commas are split apart.
        var fields = line.Split(',').Select(field => field.Trim()).ToList();
        // Only one trailing empty field is removed, so a line ending in ",," keeps one empty
        // field.
        if (fields.Count > 0 && fields[^1].Length is 0)
            fields.RemoveAt(fields.Count - 1);
        return fields.ToArray();
    }

    private static List<string> ReadLines(byte[] data)
    {
        // UTF-8 with byte order mark detection by default, so a BOM does not end up in the first
        // header name.
        using var reader = new StreamReader(new MemoryStream(data), System.Text.Encoding.UTF8);
        var lines = new List<string>();
        for (string? line; (line = reader.ReadLine()) is not null;)
            lines.Add(line);
        return lines;
    }
}
