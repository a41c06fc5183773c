using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Devices.Idtx;

/// <summary>
/// The well-known concept ids the IDTX is ingested under. The export's free-text user columns
/// are kept under <see cref="UserColumns"/>.
/// </summary>
public static class IdMetricIds
{
    /// <summary>
    /// These GUIDs are the concept ids components are stored under. Changing one stores the value
    /// under a different concept.
    /// </summary>
    public const string DateCreated = "b63e9ea2-d54a-44de-8ef4-d652a05e1963";
    public const string InstrumentSn = "7ad463ef-0928-4a6a-a509-1766dbf7ce80";
    public const string Haze = "69acafcf-8699-463d-af41-06c8d802a737";
    public const string Sharpness = "b2130730-cd7a-4f88-9004-e1acba691a09";
    public const string Clarity = "338754e1-ae34-44f4-9cbf-f841672e4b52";
    public const string Waviness = "1929cf6d-5277-49f0-88ad-59793f0a55e4";
    public const string VisualTransmission = "5bc7f795-1a2c-49fd-a90a-26cd88ccfee1";
    public const string DiffuseTransmission = "7d47533d-607e-4294-a743-c64c494a81c6";
    public const string TotalTransmission = "e2b117ea-a4a4-40f0-bc32-5847830b0f48";
    public const string RoiHazeValues = "a2301311-6ffd-441a-8262-6403f67ba122";
    public const string RoiSharpnessValues = "7995c195-bc6b-4189-b2ec-4fdf1a138ca5";
    public const string RoiClarityValues = "d7bad2a9-86eb-434f-9587-aa7b7feb29dd";
    public const string RoiWavinessValues = "fec13da5-7432-4a20-b074-9c49a56c604c";
    public const string RoiTransmissionValues = "d4992bbb-3f97-48b4-9d7c-b652ef241985";
    public const string Distance = "65e74b5c-670c-431c-a3a9-599be1817bc7";
    public const string Astm = "a485fc9e-80b4-459a-aad5-05555f49e559";
    public const string AutoExposure = "9f8693d2-41db-4801-b5c2-7aba107b5da9";
    public const string AutoAlignment = "812e8779-533d-4023-b953-9387d04234f9";
    public const string MeasurementImage = "eaeccf7f-41b4-4422-9be5-fb2379827de9";

    /// <summary>
    /// These plain-text ids name concepts specific to this instrument and are used as component
    /// source identifiers.
    /// </summary>
    public const string HazeHorizontal = "IDTX_H_H";
    public const string HazeVertical = "IDTX_H_V";
    public const string SharpnessHorizontal = "IDTX_S_H";
    public const string SharpnessVertical = "IDTX_S_V";
    public const string WavinessHorizontal = "IDTX_W_H";
    public const string WavinessVertical = "IDTX_W_V";
    public const string ClarityHorizontal = "IDTX_C_H";
    public const string ClarityVertical = "IDTX_C_V";
    public const string HazeTolerance = "IDTX_H_TOLERANCE";
    public const string SharpnessTolerance = "IDTX_S_TOLERANCE";
    public const string TransmissionTolerance = "IDTX_T_TOLERANCE";
    public const string WavinessTolerance = "IDTX_W_TOLERANCE";
    public const string ClarityTolerance = "IDTX_C_TOLERANCE";

    /// <summary>
    /// The free-text user columns, in export order.
    /// </summary>
    public static readonly string[] UserColumns =
    [
        "e24e06a7-ad92-4de2-82e7-1c9426ae5951",
        "45278deb-08c5-4b2a-8c30-3cfde2659c2e",
        "482a25ae-d6d3-4da0-a877-3180ef1eba16",
        "8364d4b1-8e51-4883-a0e6-92a941753c36",
        "e7da6fa5-12b1-4629-926d-44ba8ae1f109",
        "79c44e86-eb15-45db-863b-407e795a03f8",
        "14456f70-7b7c-422d-8599-1a14dd18d377",
        "1a3a56c4-2ab4-41b6-838f-98379590086e",
        "9bff5c97-80e3-47a2-ad9b-0f789cc05ccc",
        "c273be2b-44a9-497a-b7ae-d0e12d75413c",
    ];
}

/// <summary>
/// Imports the CSV exports of IDTX Lab. Exports hold no measurement id, so each row is
/// identified by a hash of its content.
/// </summary>
public class IdtxLabCsvImporter : IImporter
{
    /// <summary>
    /// This is the order in which the delimiters are tried on each candidate header line.
    /// </summary>
    private static readonly string[] Delimiters = { "[Delim]", "\t", ";", "," };

    /// <summary>Header cells that only an IDTX export has, to tell exports apart.</summary>
    private static readonly string[] SignatureHeaders = { "Batch Name", "Instrument SN", "H", "S_H1", "C_V3", "T3" };

    /// <summary>
    /// Each pair is a header column and the concept id its parsed number is stored under.
    /// </summary>
    private static readonly (string Column, string ConceptId)[] Scalars =
    {
        ("H", IdMetricIds.Haze), ("S", IdMetricIds.Sharpness), ("W", IdMetricIds.Waviness),
        ("C", IdMetricIds.Clarity), ("T", IdMetricIds.VisualTransmission), ("DT", IdMetricIds.DiffuseTransmission),
        ("TT", IdMetricIds.TotalTransmission),
        ("H_H", IdMetricIds.HazeHorizontal), ("H_V", IdMetricIds.HazeVertical),
        ("S_H", IdMetricIds.SharpnessHorizontal), ("S_V", IdMetricIds.SharpnessVertical),
        ("W_H", IdMetricIds.WavinessHorizontal), ("W_V", IdMetricIds.WavinessVertical),
        ("C_H", IdMetricIds.ClarityHorizontal), ("C_V", IdMetricIds.ClarityVertical),
    };

    /// <summary>
    /// Tolerance cells are stored as the raw trimmed text, not parsed as numbers.
    /// </summary>
    private static readonly (string Column, string ConceptId)[] Tolerances =
    {
        ("H_Tolerance", IdMetricIds.HazeTolerance), ("S_Tolerance", IdMetricIds.SharpnessTolerance),
        ("T_Tolerance", IdMetricIds.TransmissionTolerance), ("W_Tolerance", IdMetricIds.WavinessTolerance),
        ("C_Tolerance", IdMetricIds.ClarityTolerance),
    };

    /// <summary>
    /// The ROI column suffixes, H1..H4 then V1..V3.
    /// </summary>
    private static readonly string[] RoiSuffixes = { "H1", "H2", "H3", "H4", "V1", "V2", "V3" };

    /// <summary>
    /// Each prefix is combined with every entry of RoiSuffixes, as in "H_H1" through "H_V3".
    /// </summary>
    private static readonly (string Prefix, string ConceptId)[] RoiArrays =
    {
        ("H", IdMetricIds.RoiHazeValues), ("S", IdMetricIds.RoiSharpnessValues),
        ("W", IdMetricIds.RoiWavinessValues), ("C", IdMetricIds.RoiClarityValues),
    };

    /// <summary>
    /// These columns hold true/false cells and are stored as booleans.
    /// </summary>
    private static readonly (string Column, string ConceptId)[] Flags =
    {
        ("ASTM", IdMetricIds.Astm), ("Auto Exposure", IdMetricIds.AutoExposure),
        ("Auto Alignment", IdMetricIds.AutoAlignment),
    };

    private readonly Func<string, byte[]> _imageResolver;
    /// <summary>
    /// Set at the start of each import and read by BuildTuple for the import in progress.
    /// </summary>
    private CultureInfo _dateCulture;

    /// <param name="imageResolver">
    /// Resolves an image file name to its bytes; may return null. Unset, measurements import
    /// without images.
    /// </param>
    public IdtxLabCsvImporter(Func<string, byte[]> imageResolver = null)
    {
        _imageResolver = imageResolver;
    }

    /// <summary>True when the bytes are an IDTX lab CSV export.</summary>
    public static bool IsIdtxLabExport(byte[] data) => FindHeader(ReadLines(data)) != null;

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        var lines = ReadLines(data);
        // The same header search backs IsIdtxLabExport, so detection and import accept exactly the
        // same files.
        var header = FindHeader(lines) ?? throw new IOException("File is not an IDTX Lab CSV export.");
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // When a header name repeats, TryAdd keeps its first column, and later duplicates are
        // ignored. Lookups ignore case, and each header cell is trimmed.
        for (var i = 0; i < header.Fields.Length; i++) columns.TryAdd(header.Fields[i].Trim(), i);

        var results = new List<ImportResult>();
        var measurements = new List<MeasurementComponentMetaTuple>();
        var usedIdentifiers = new HashSet<string>(StringComparer.Ordinal);

        // The day/month order is decided once, from every row's Date cell, before any row is
        // built. This keeps the rows of one file consistent: a single "13/04/2025" anywhere makes
        // "03/04/2025" read as 3 April in all rows.
        _dateCulture = columns.TryGetValue("Date", out var dateColumn)
            ? NumericDateCulture(lines.Skip(header.LineIndex + 1).Select(line =>
                line.Split(header.Delimiter)).Select(fields => dateColumn < fields.Length ? fields[dateColumn] : ""))
            : null;
        for (var i = header.LineIndex + 1; i < lines.Count; i++)
        {
            var line = lines[i];
            // Blank lines are skipped without a result entry and without taking an id.
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Data rows are split with the delimiter detected on the header line, never
            // re-detected per row.
            var fields = line.Split(header.Delimiter);
            // The id is assigned before the row is built, so a failed row still reports a stable
            // identifier.
            var sourceId = UniqueIdentifier(RowIdentifier(line), usedIdentifiers);
            try
            {
                measurements.Add(BuildTuple(sourceId, new Row(fields, columns)));
                results.Add(new ImportResult { MeasurementIdentifier = sourceId, Successful = true });
            }
            catch (Exception e)
            {
                // A failing row is logged and recorded, and the remaining rows still import.
                Log.Error(e, "IDTX lab CSV import of {SourceId} failed.", sourceId);
                results.Add(new ImportResult
                {
                    MeasurementIdentifier = sourceId, Successful = false,
                    Exception = e, ErrorMessage = $"Row {i + 1}: {e.Message}"
                });
            }
        }

        return Task.FromResult(new ImportPayload { Results = results, Measurements = measurements });
    }

    /// <summary>
    /// Settles the day/month order of all-numeric dates from the data: a first field above 12
    /// means day first (en-GB), a second field above 12 means month first (en-US). Returns null
    /// when no date in the file settles it.
    /// </summary>
    public static CultureInfo NumericDateCulture(IEnumerable<string> dates)
    {
        foreach (var date in dates)
        {
            var fields = date.Trim().Split('/', '.', '-');
            // A first field longer than two characters, such as "2025" in "2025-04-13", is
            // year-first and cannot settle day/month order, so it is passed over.
            if (fields.Length >= 3
                && fields[0].Length <= 2
                && int.TryParse(fields[0], out var first)
                && int.TryParse(fields[1], out var second))
            {
                // For example, "13/04/2025" gives first = 13, so the file is day first.
                // "04/13/2025" gives second = 13, so it is month first. "03/04/2025" settles
                // nothing and the loop goes on.
                if (first > 12 && second <= 12) return CultureInfo.GetCultureInfo("en-GB");
                if (second > 12 && first <= 12) return CultureInfo.GetCultureInfo("en-US");
            }
        }
        // This is also the result for an empty sequence or when no Date column exists. Parsing
        // then falls back to the current culture and the fixed list.
        return null;
    }

    private MeasurementComponentMetaTuple BuildTuple(string sourceId, Row row)
    {
        var timestamp = ParseTimestamp(row["Date"], row["Time"], _dateCulture);
        var components = new List<MeasurementComponent>();

        void Add(string id, object value)
        {
            // Empty cells and unparsed values never become components. A missing column therefore
            // leaves no trace, not an empty value.
            if (value == null || value is "") return;
            components.Add(new MeasurementComponent
            {
                SourceIdentifier = id, Name = id, SourceTimestamp = timestamp,
                Type = MeasurementTypes.Single, Data = new SingleMeasurementData { Value = value }
            });
        }

        Add(IdMetricIds.InstrumentSn, row["Instrument SN"]);
        // The timestamp was taken as local time, so the local clock value is stored.
        Add(IdMetricIds.DateCreated, timestamp?.LocalDateTime);
        Add(IdMetricIds.Distance, row["Distance"]);
        foreach (var (column, conceptId) in Flags)
            Add(conceptId, bool.TryParse(row[column], out var flag) ? flag : (bool?)null);
        for (var i = 0; i < IdMetricIds.UserColumns.Length; i++)
            Add(IdMetricIds.UserColumns[i], row[$"User_Column_{i + 1}"]);
        foreach (var (column, conceptId) in Scalars)
            Add(conceptId, ParseNumber(row[column]));
        foreach (var (prefix, conceptId) in RoiArrays)
            Add(conceptId, NumberList(row, RoiSuffixes.Select(suffix => $"{prefix}_{suffix}")));
        // Transmission has three ROI cells, T1 to T3, unlike the seven H/V suffixes of the other
        // metrics.
        Add(IdMetricIds.RoiTransmissionValues, NumberList(row, new[] { "T1", "T2", "T3" }));
        foreach (var (column, conceptId) in Tolerances) Add(conceptId, row[column]);

        // The image is appended after all scalar components, so it is always last when present.
        var image = ImageComponent(row["Image number"], timestamp);
        if (image != null) components.Add(image);

        var batch = row["Batch Name"];
        // A batch named after its file loses the extension: "Run7.csv" becomes "Run7".
        if (batch.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) batch = batch[..^4];
        var comments = row["Comments"];
        return new MeasurementComponentMetaTuple
        {
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Composite, SourceIdentifier = sourceId,
                SourceTimestamp = timestamp, Components = components
            },
            Meta = new MeasurementMeta
            {
                SourceIdentifier = sourceId, SourceTimestamp = timestamp,
                Batch = string.IsNullOrWhiteSpace(batch) ? null : batch,
                Comments = string.IsNullOrWhiteSpace(comments) ? null : comments,
                ModuleName = "IDTX Lab",
                ModuleIdentifier = string.IsNullOrWhiteSpace(row["Instrument SN"]) ? null : row["Instrument SN"],
            }
        };
    }

    /// <summary>
    /// The measurement's image as a <see cref="MeasurementTypes.File"/> component; null when no
    /// resolver is set, the image number is empty or N/A, or the resolver returns no bytes.
    /// </summary>
    private MeasurementComponent ImageComponent(string imageNumber, DateTimeOffset? timestamp)
    {
        if (_imageResolver == null || string.IsNullOrWhiteSpace(imageNumber)
            || imageNumber.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return null;
        // The resolver is always asked for the image number plus ".tiff", such as "0042.tiff". It
        // is never given the bare number.
        var filename = imageNumber + ".tiff";
        var bytes = _imageResolver(filename);
        // An empty byte array counts the same as null, so no zero-length file component is
        // produced.
        if (bytes == null || bytes.Length == 0) return null;
        return new MeasurementComponent
        {
            SourceIdentifier = IdMetricIds.MeasurementImage, Name = "image.id",
            SourceTimestamp = timestamp, Type = MeasurementTypes.File,
            Data = new FileBinaryData { FileIdentifier = null, Filename = filename, BinaryData = bytes, MimeType = "image/tiff" }
        };
    }

    /// <summary>
    /// One value per column in order, or null when any cell is not a number - an ROI blob then
    /// simply is not written rather than containing a hole.
    /// </summary>
    private static List<double> NumberList(Row row, IEnumerable<string> columns)
    {
        var values = new List<double>();
        foreach (var column in columns)
        {
            // One unreadable or missing cell drops the whole list, so a stored ROI array always
            // has every suffix.
            if (ParseNumber(row[column]) is not { } value) return null;
            values.Add(value);
        }
        return values;
    }

    /// <summary>
    /// A decimal cell: the instrument's own formatting ("56.1", "97%", "24.9μm") or anything
    /// plain; comma decimals are accepted too. Null for anything that is not a number.
    /// </summary>
    public static double? ParseNumber(string text)
    {
        // The '%' is removed first, then the unit suffixes: "97%" becomes "97" and "24.9μm"
        // becomes "24.9". Both the Greek mu and the micro sign spellings are stripped.
        var value = text.Trim().TrimEnd('%')
            .Replace("μm", "").Replace("µm", "").Replace("mm", "").Trim();
        if (value.Length == 0 || value.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return null;
        // A lone comma is read as a decimal separator: "1,5" becomes 1.5. A value with both a
        // comma and a dot is left as is.
        if (value.Contains(',') && !value.Contains('.')) value = value.Replace(',', '.');
        // Invariant culture with NumberStyles.Float accepts a sign, a decimal point and an
        // exponent, but no thousands separators.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
            out var number) ? number : (double?)null;
    }

    /// <summary>
    /// The export's date, which carries no UTC offset: taken as local time.
    /// </summary>
    /// <remarks>
    /// When <paramref name="preferred"/> is given, tried ahead of the current culture: fields
    /// ambiguous by day/month are read as written in the file, so a file that disagrees with the
    /// machine's locale still imports correctly.
    /// </remarks>
    public static DateTimeOffset? ParseTimestamp(string date, string time, CultureInfo preferred = null)
    {
        if (string.IsNullOrWhiteSpace(date)) return null;
        // The time cell may be empty. The outer Trim then removes the joining space.
        var text = (date.Trim() + " " + time.Trim()).Trim();
        const DateTimeStyles styles = DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite
                                      | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal;
        // The preferred culture first gets a loose parse, before any exact pattern of another
        // culture can claim an ambiguous day/month date.
        if (preferred != null
            && DateTime.TryParse(text, preferred, styles, out var fromPreferred))
            return new DateTimeOffset(fromPreferred);

        // Cultures are tried in order: the preferred one, the current one, a fixed list, then
        // invariant. The first match wins.
        foreach (var culture in Cultures(preferred))
        {
            var formats = culture.DateTimeFormat;
            // Long date patterns carry a day-of-week ("Freitag, 12. Juni 2026"): strip the comma too.
            var longDate = formats.LongDatePattern.Replace(",", "");
            var exactFormats = new[]
            {
                longDate + " " + formats.LongTimePattern, longDate + " " + formats.ShortTimePattern,
                formats.ShortDatePattern + " " + formats.LongTimePattern,
                formats.ShortDatePattern + " " + formats.ShortTimePattern, longDate,
            };
            if (DateTime.TryParseExact(text, exactFormats, culture, styles, out var exact))
                return new DateTimeOffset(exact);
        }

        // Loose parsing runs only after no culture matched an exact pattern, so a strict match in
        // a later culture beats a loose match in an earlier one.
        foreach (var culture in Cultures(preferred))
            if (DateTime.TryParse(text, culture, styles, out var loose)) return new DateTimeOffset(loose);
        return null;
    }

    private static IEnumerable<CultureInfo> Cultures(CultureInfo preferred)
    {
        if (preferred != null) yield return preferred;
        yield return CultureInfo.CurrentCulture;
        // Further cultures an export may be written in.
        foreach (var name in new[] { "de-DE", "en-GB", "en-US", "fr-FR", "es-ES", "it-IT", "nl-NL",
                     "pt-PT", "pl-PL", "zh-CN", "ja-JP" })
            yield return CultureInfo.GetCultureInfo(name);
        yield return CultureInfo.InvariantCulture;
    }

    private static List<string> ReadLines(byte[] data)
    {
        // A byte order mark, if present, selects the encoding. Otherwise the bytes are read as
        // UTF-8.
        using var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8, true);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        return lines;
    }

    /// <summary>
    /// The header row: the first of the first five lines carrying the IDTX signature columns,
    /// with its delimiter. Exports may prepend preamble lines before it.
    /// </summary>
    private static Header FindHeader(List<string> lines)
    {
        // Only the first five lines are searched, so a header preceded by five or more preamble
        // lines is not found.
        for (var i = 0; i < Math.Min(lines.Count, 5); i++)
        {
            // A delimiter absent from the line leaves it as one field, which cannot hold all six
            // signature cells. The first delimiter that splits out every signature wins.
            foreach (var delimiter in Delimiters)
            {
                var fields = lines[i].Split(delimiter);
                // Signature cells are matched after trimming but with exact case.
                if (SignatureHeaders.All(signature => fields.Any(field => field.Trim() == signature)))
                    return new Header(i, delimiter, fields);
            }
        }
        return null;
    }

    /// <summary>Stable identifier of a row: 24 hex chars of a hash of the trimmed line.</summary>
    private static string RowIdentifier(string line)
    {
        // Only the trailing end is trimmed, so stray trailing whitespace doesn't change the id.
        // Any change inside a cell, including the date or a user column, gives a new id.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(line.TrimEnd()));
        return "idtx:" + Convert.ToHexStringLower(hash)[..24];
    }

    /// <summary>Keeps identifiers unique within one file.</summary>
    private static string UniqueIdentifier(string id, HashSet<string> used)
    {
        var candidate = id;
        // Rows whose trimmed text is identical hash to the same id. The second copy becomes
        // "idtx:<hash>#2", the third "#3", and so on. Each copy's id therefore depends on its
        // order within the file.
        for (var suffix = 2; !used.Add(candidate); suffix++) candidate = $"{id}#{suffix}";
        return candidate;
    }

    private sealed record Header(int LineIndex, string Delimiter, string[] Fields);

    /// <summary>A data row with named access, missing columns reading as empty.</summary>
    private sealed class Row
    {
        private readonly string[] _fields;
        private readonly Dictionary<string, int> _columns;

        public Row(string[] fields, Dictionary<string, int> columns)
        {
            _fields = fields;
            _columns = columns;
        }

        public string this[string column]
            => _columns.TryGetValue(column, out var index) && index < _fields.Length
                ? _fields[index].Trim()
                : "";
    }
}
