using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Jalsavo.AppearanceElements.Porters.Devices.Res;
using Jalsavo.AppearanceElements.Porters.Devices.Tams;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Devices.Optimap;

/// <summary>
/// Imports the instrument's results CSV in either of two layouts, each row naming its own ALGO.
///
/// The current layout starts with a header row; every reading then carries eight generic columns
/// (serial number, date-time, surface, ALGO, project, batch, count, measurement id), followed by
/// the result values and optionally the four measurement-rectangle coordinates.
///
/// The legacy layout has no header row; every reading carries seven generic columns
/// (measurement index, date, time, project, batch, count, ALGO), followed by the result values.
///
/// Each emitted value is an instrument result node with the TAMS result ids, so it flows through
/// the existing RES/TAMS property mappers unchanged. Values are only ever passed through; none are
/// recalculated. Every non-blank row yields one measurement.
/// </summary>
public class OptimapResultsCsvImporter : IImporter
{
    private const int CurrentGenericFields = 8;
    private const int LegacyGenericFields = 7;
    private const int DullGmFieldCount = 24;

    /// <summary>
    /// Tests the content, not the name: the first non-blank line must be a current header or a legacy row.
    /// </summary>
    public static bool IsOptimapResultsCsv(byte[] data)
    {
        // Leading blank lines are skipped so that a file starting with empty lines is still
        // recognised.
        string? first = ReadLines(data).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
        if (first is null)
            return false;

        string[] fields = Split(first);
        return IsCurrentHeader(fields) || IsLegacyRow(fields);
    }

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        List<ImportResult> results = [];
        List<MeasurementComponentMetaTuple> measurements = [];

        // Blank lines are removed before indexing, so the header check always looks at the first
        // line with content.
        List<string> lines = ReadLines(data).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
        if (lines.Count == 0)
            return Task.FromResult(new ImportPayload());

        // A legacy export has no header row; a current export always does.
        bool hasHeader = IsCurrentHeader(Split(lines[0]));

        for (int i = hasHeader ? 1 : 0; i < lines.Count; i++)
        {
            string[] fields = Split(lines[i]);
            // Only a file without a header can hold legacy rows. In a file with a header every row
            // is parsed in the current layout, and a headerless row that fails the legacy test is
            // also tried as a current row.
            bool legacy = !hasHeader && IsLegacyRow(fields);

            try
            {
                // Each row is parsed in its own try, so one bad row is recorded as a failure and
                // the rows after it are still imported.
                MeasurementComponentMetaTuple measurement = legacy ? LegacyRow(fields) : CurrentRow(fields);
                measurements.Add(measurement);
                results.Add(new ImportResult { MeasurementIdentifier = measurement.Meta.SourceIdentifier, Successful = true });
            }
            catch (Exception e)
            {
                Log.Error(e, "Optimap results CSV import of row {Row} failed.", i + 1);
                // Row numbers count non-blank lines from 1, with the header included, so they
                // match the position among non-blank lines rather than the physical line in the
                // file.
                results.Add(new ImportResult { MeasurementIdentifier = $"row {i + 1}", Successful = false, Exception = e, ErrorMessage = $"Row {i + 1}: {e.Message}" });
            }
        }

        return Task.FromResult(new ImportPayload { Results = results, Measurements = measurements });
    }

    private static MeasurementComponentMetaTuple CurrentRow(string[] fields)
    {
        if (fields.Length < CurrentGenericFields)
            throw new FormatException($"expected at least {CurrentGenericFields} fields, found {fields.Length}");

        string serial = fields[0], rawTime = fields[1], surface = fields[2];
        string algo = fields[3], project = fields[4], batch = fields[5];
        string count = fields[6], measId = fields[7];

        // An ALGO missing from Layouts throws here, and that row is reported as failed.
        Layout layout = Layouts.GetValueOrDefault(algo) ?? throw new FormatException("unknown algorithm " + algo);
        DateTimeOffset? timestamp = ParseDate(rawTime);
        // The source id carries the parsed timestamp in a fixed invariant format so it does not
        // vary with how the instrument wrote the date. When the date cannot be parsed, the raw
        // text is used instead.
        string reading = timestamp?.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) ?? rawTime;

        return Build($"optimap:{serial}:{measId}:{reading}", serial, timestamp, surface, algo, project, batch,
            count, measId, layout, fields[CurrentGenericFields..]);
    }

    private static MeasurementComponentMetaTuple LegacyRow(string[] fields)
    {
        // index, date, time, project, batch, count, ALGO, values…
        string index = fields[0], date = fields[1], time = fields[2];
        string project = fields[3], batch = fields[4], count = fields[5], algo = fields[6];

        Layout layout = Layouts[algo];
        // Legacy rows have no serial or surface column, so the serial stays null and the surface
        // comes from the layout. The id is built from the index plus the date and time.
        return Build($"optimap:{index}:{date}-{time}", null, ParseDate(date + "-" + time), layout.Surface,
            algo, project, batch, count, index, layout, fields[LegacyGenericFields..]);
    }

    private static MeasurementComponentMetaTuple Build(string sourceId, string? serial, DateTimeOffset? timestamp,
        string surface, string algo, string project, string batch, string count, string measId,
        Layout layout, string[] rest)
    {
        List<MeasurementComponent> components = [];
        void add(string id, object? value)
        {
            // Null and empty-string values are skipped, so a number that fails to parse adds no
            // component instead of adding an empty one.
            if (value is null or "")
                return;
            components.Add(new MeasurementComponent
            {
                SourceIdentifier = id,
                Name = id,
                Type = MeasurementTypes.Value,
                SourceTimestamp = timestamp,
                Data = new SingleMeasurementData { Value = value },
            });
        }

        // A GM standard row may carry an empty extra field after the first two values;
        // drop it so the values and the rectangle line up.
        if (layout.Algorithm == ResAlgorithm.DullGmStandard
            && rest.Length > 2
            && rest[2].Length == 0
            && rest.Length is 25 or 29)
        {
            // Removing the empty third field turns 25 fields into the 24 GM values, and 29 into 24
            // values plus the 4 rectangle coordinates, so the switch below treats them like any
            // other row.
            rest = [.. rest[..2], .. rest[3..]];
        }

        // The rest fields are split into result values and an optional rectangle by count. With
        // TamsStandard (7 fields), 7 fields are values only, 11 give 7 values plus a 4-field
        // rectangle, and 18 give 7 values plus the last 4, since 18 % 7 == 4. Other counts keep
        // only the values, and a short row passes all of its fields on as values.
        int fieldCount = layout.Fields.Length;
        (string[] Values, string[] Coordinates) split = rest.Length switch
        {
            // Too few fields for the values: nothing but a rectangle, or nothing at all.
            0 or 4 when rest.Length < fieldCount => ([], rest),
            4 when rest.Length != fieldCount && rest.All(IsPixelCoordinate) => ([], rest),
            _ when rest.Length == fieldCount => (rest, []),
            _ when rest.Length == fieldCount + 4 => (rest[..fieldCount], rest[fieldCount..]),
            _ when rest.Length > fieldCount => (rest[..fieldCount], rest.Length % fieldCount == 4 ? rest[^4..] : []),
            _ => (rest, []),
        };
        (string[] values, string[] coordinates) = split;

        // Both bounds are needed because a short row can supply fewer values than the layout
        // names, and a long one can supply more.
        for (int k = 0; k < values.Length && k < layout.Fields.Length; k++)
        {
            string tamsId = layout.Fields[k];
            // Field names with no TAMS result id for this algorithm are dropped without an error.
            string? id = TamsResultIds.ForResult((int)layout.Algorithm, tamsId);
            if (id is null)
                continue;
            // Filter-type columns hold integer codes that are turned into labels. Text that is not
            // an integer is kept as it stands. Every other column must be a finite number or it is
            // skipped.
            object? value = TamsResultIds.IsFilterType(id)
                ? (int.TryParse(values[k], out int filter) ? TamsLabels.FilterType(filter) : values[k])
                : ParseNumber(values[k]);
            add(id, value);
        }

        if (coordinates.Length == 4)
        {
            add("RT_ROI_X_START", ParseInteger(coordinates[0]));
            add("RT_ROI_Y_START", ParseInteger(coordinates[1]));
            add("RT_ROI_X_END", ParseInteger(coordinates[2]));
            add("RT_ROI_Y_END", ParseInteger(coordinates[3]));
        }

        add("Str0001", serial);
        // The timestamp is stored as local wall-clock time, which matches the AssumeLocal parse.
        add("DT0001", timestamp?.LocalDateTime);
        add("RT_SURFACE", surface);
        add("RT_ALGORITHM", TamsLabels.Algorithm((int)layout.Algorithm));
        // A measurement id that is not an integer, such as the legacy index when it does not
        // parse, leaves this component out.
        add("RT_MEAS_ID", ParseInteger(measId));

        return new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta
            {
                SourceIdentifier = sourceId,
                SourceTimestamp = timestamp,
                Name = batch + " #" + count,
                Project = string.IsNullOrWhiteSpace(project) ? null : project,
                Batch = string.IsNullOrWhiteSpace(batch) ? null : batch,
                ModuleName = "Optimap",
                ModuleIdentifier = serial,
            },
            Component = new MeasurementComponent
            {
                SourceIdentifier = sourceId,
                SourceTimestamp = timestamp,
                Type = MeasurementTypes.Reading,
                Components = components,
            },
        };
    }

    private sealed record Layout(ResAlgorithm Algorithm, string Surface, string[] Fields);

    /// <summary>
    /// The order of each field list must match the column order of the results for that algorithm,
    /// because values are matched to names by position.
    /// </summary>
    private static readonly string[] TamsStandard = ["contrast", "sharpness", "sharpnessq", "waviness", "dimension", "quality", "harmony"];
    private static readonly string[] OpticalRoughness = ["band_1_filter_type", "band_2_filter_type", "band_1_low_lim", "band_1_high_lim", "band_2_low_lim", "band_2_high_lim", "band_1_sa", "band_1_rax", "band_1_ray", "band_1_rsm", "band_2_sa", "band_2_rax", "band_2_ray", "band_2_rsm"];
    private static readonly string[] WsBands = ["Sa_A", "Sa_B", "Sa_C", "Sa_D", "Sa_E", "Sa_LW", "Sa_SW"];
    private static readonly string[] Bands = ["overall", "a", "b", "c", "d", "e", "lw", "sw"];
    private static readonly string[] DullTams = ["ora", "orq", "w", "quality"];
    private static readonly string[] DullVw = ["wa_0p8", "wsa1to5"];
    private static readonly string[] DullGm = ["sa_app", "rax_app", "ray_app", "rsm_app", "sa_peel", "rax_peel", "ray_peel", "rsm_peel", "sa_band_b", "rax_band_b", "ray_band_b", "rsm_band_b", "sa_band_c", "rax_band_c", "ray_band_c", "rsm_band_c", "sa_lw", "rax_lw", "ray_lw", "rsm_lw", "sa_sw", "rax_sw", "ray_sw", "rsm_sw"];

    /// <summary>
    /// Maps each ALGO name of both layouts to its algorithm, surface and value field names in column order.
    /// </summary>
    private static readonly Dictionary<string, Layout> Layouts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["REFLECTIVE_TAMS_STD"] = new(ResAlgorithm.ClearCoatTamsStandard, "Reflective", TamsStandard),
        ["CC_TAMS_STD"] = new(ResAlgorithm.ClearCoatTamsStandard, "Reflective", TamsStandard),

        ["REFLECTIVE_O_ROUGH"] = new(ResAlgorithm.ClearCoatOpticalRoughness, "Reflective", OpticalRoughness),
        ["CC_O_ROUGH"] = new(ResAlgorithm.ClearCoatOpticalRoughness, "Reflective", OpticalRoughness),

        ["REFLECTIVE_RENAULT"] = new(ResAlgorithm.ClearCoatRenault, "Reflective", ["COPR"]),
        ["CC_RENAULT"] = new(ResAlgorithm.ClearCoatRenault, "Reflective", ["COPR"]),

        ["REFLECTIVE_ALTITUDE"] = new(ResAlgorithm.ClearCoatWsBands, "Reflective", WsBands),
        ["CC_WS_BANDS"] = new(ResAlgorithm.ClearCoatWsBands, "Reflective", WsBands),

        ["REFLECTIVE_CURVATURE"] = new(ResAlgorithm.ClearCoatCurvature, "Reflective", Bands),
        ["CC_CURVATURE_K"] = new(ResAlgorithm.ClearCoatCurvature, "Reflective", Bands),

        ["REFLECTIVE_TEXTURE"] = new(ResAlgorithm.ClearCoatTexture, "Reflective", Bands),
        ["CC_TEXTURE_T"] = new(ResAlgorithm.ClearCoatTexture, "Reflective", Bands),

        ["DULL_TAMS_STD"] = new(ResAlgorithm.DullTamsStandard, "Dull", DullTams),
        ["EC_RM_TAMS_STD"] = new(ResAlgorithm.DullTamsStandard, "Dull", DullTams),

        ["DULL_VW_STD"] = new(ResAlgorithm.DullVwStandard, "Dull", DullVw),
        ["EC_RM_VW_STD"] = new(ResAlgorithm.DullVwStandard, "Dull", DullVw),

        ["DULL_GM_STD"] = new(ResAlgorithm.DullGmStandard, "Dull", DullGm),
        ["EC_RM_GM_STD"] = new(ResAlgorithm.DullGmStandard, "Dull", DullGm),

        ["DULL_O_ROUGH"] = new(ResAlgorithm.DullOpticalRoughness, "Dull", OpticalRoughness),
        ["EC_RM_O_ROUGH"] = new(ResAlgorithm.DullOpticalRoughness, "Dull", OpticalRoughness),

        ["DULL_ALTITUDE"] = new(ResAlgorithm.DullWsBands, "Dull", WsBands),
        ["EC_RM_WS_BANDS"] = new(ResAlgorithm.DullWsBands, "Dull", WsBands),

        ["DULL_CURVATURE"] = new(ResAlgorithm.DullCurvature, "Dull", Bands),
        ["EC_RM_CURVATURE_K"] = new(ResAlgorithm.DullCurvature, "Dull", Bands),

        ["DULL_TEXTURE"] = new(ResAlgorithm.DullTexture, "Dull", Bands),
        ["EC_RM_TEXTURE_T"] = new(ResAlgorithm.DullTexture, "Dull", Bands),
    };

    /// <summary>
    /// Tries the date formats the instrument writes, then falls back to a general parse.
    /// </summary>
    public static DateTimeOffset? ParseDate(string text)
    {
        string[] formats = ["yyyy/MM/d-HH:mm:ss", "yyyy/MM/dd-HH:mm:ss", "yyyy/M/d-HH:mm:ss", "yyyy/M/d-H:mm:ss", "yyyy-MM-dd-HH:mm:ss", "yyyy/MM/d-HH:mm", "yyyy/MM/d"];
        // The exact instrument formats are tried first, with the invariant culture. AssumeLocal
        // gives the result the machine's local offset.
        if (DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime exact))
            return new DateTimeOffset(exact);

        // The general parse is a fallback for layouts the format list does not cover. It returns
        // null rather than throwing, so an unreadable date only leaves the timestamp empty.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime any)
            ? new DateTimeOffset(any)
            : null;
    }

    private static double? ParseNumber(string text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value) ? value : null;

    private static int? ParseInteger(string text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;

    private static bool IsPixelCoordinate(string text)
        => ParseInteger(text) is >= 0;

    private static bool IsCurrentHeader(string[] fields)
        => fields.Length >= CurrentGenericFields && fields[0].Equals("Serial_number", StringComparison.OrdinalIgnoreCase)
           && fields[3].Equals("ALGO", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A legacy row starts with an integer measurement index and names a known CC_ or EC_RM_ algorithm in its seventh field.
    /// </summary>
    private static bool IsLegacyRow(string[] fields)
        => fields.Length >= LegacyGenericFields && int.TryParse(fields[0], out _) && fields[6].StartsWith("CC_", StringComparison.Ordinal)
            ? Layouts.ContainsKey(fields[6])
            : fields.Length >= LegacyGenericFields && int.TryParse(fields[0], out _) && fields[6].StartsWith("EC_RM_", StringComparison.Ordinal) && Layouts.ContainsKey(fields[6]);

    /// <summary>
    /// Splits on commas, trims every field and drops trailing empty fields.
    /// </summary>
    private static string[] Split(string line)
    {
        string[] fields = [.. line.Split(',').Select(field => field.Trim())];
        // Trailing commas would otherwise add empty fields and change the counts that the layout
        // switch and the header checks depend on.
        while (fields.Length > 0 && fields[^1].Length == 0)
            fields = fields[..^1];
        return fields;
    }

    /// <summary>
    /// Reads the data as UTF-8, honouring a byte order mark.
    /// </summary>
    private static List<string> ReadLines(byte[] data)
    {
        using StreamReader reader = new(new MemoryStream(data), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        List<string> lines = [];
        // ReadLine splits on \n, \r\n and \r, so files with any of these line endings are read the
        // same way.
        while (reader.ReadLine() is { } line)
            lines.Add(line);
        return lines;
    }
}
