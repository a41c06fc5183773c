using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SolneLia.Business.Colour;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Schema;
using Serilog;
using DataTypes = Schema.DataTypes;

namespace Jalsavo.AppearanceElements.Porters.Cxf.Business;

/// <summary>
/// Reads a CGATS.5 (Committee for Graphic Arts Technologies Standard) colour exchange file - the format printing and coating
/// industries use for colour data: a keyworded header, a DATA_FORMAT naming the fields, and one row per sample, the whole of it
/// possibly repeated in several blocks. An evenly spaced spectral set (the field NM_n, or SPECTRAL_nnn) keeps its reflectance rows
/// and its Lab is computed from them; otherwise an L*a*b* set stands on its own. The illuminant and observer the keywords name
/// travel with the Lab as a CXF_ILLUMINANT component, and the listed header keywords are kept as CGATS_* strings.
/// </summary>
public sealed partial class CgatsFileImporter : IImporter
{
    /// <summary>The schema the payload's rows conform to.</summary>
    public const string SchemaName = "CGATS";

    /// <summary>A CGATS.5 spectral data field, NM_400 or SPECTRAL_400.</summary>
    [GeneratedRegex(@"^(?:SPECTRAL_)?NM_?(\d{3,4})$|^SPECTRAL_(\d{3,4})$", RegexOptions.IgnoreCase)]
    private static partial Regex SpectralField();

    /// <summary>A CGATS.5 number that some instruments write with a decimal comma.</summary>
    [GeneratedRegex(@"^-?\d+,\d+$")]
    private static partial Regex DecimalComma();

    /// <summary>The standard illuminants a CGATS.5 condition names, C and the day and fluorescent series among them.</summary>
    [GeneratedRegex(@"\b(D50|D55|D65|D75|A|C|F2|F7|F11|FL2|FL7|FL11|ID50|ID65|LED-B[1-5]|LED-BH1|LED-RGB1|LED-V[12])\b")]
    private static partial Regex IlluminantName();

    /// <summary>The observer a CGATS.5 condition names, two or ten degrees.</summary>
    [GeneratedRegex(@"\b(2|10)\s*(?:°|deg|degree)", RegexOptions.IgnoreCase)]
    private static partial Regex ObserverAngle();

    /// <summary>The built-in viewing geometries a CGATS.5 condition names in text.</summary>
    [GeneratedRegex(@"\b(45/0|0/45|45a/0|d/8|8/d|d/0)\b", RegexOptions.IgnoreCase)]
    private static partial Regex GeometryText();

    /// <summary>The measurement condition a CGATS.5 instrument names, M0 to M3.</summary>
    [GeneratedRegex(@"\bM[0-3]\b")]
    private static partial Regex MeasurementCondition();

    /// <summary>The keywords that describe the illumination and the observer - every one of them is offered to the condition, whatever the vendor names it.</summary>
    private static readonly string[] ConditionKeywords =
        ["WEIGHTING_FUNCTION", "MEASUREMENT_SOURCE", "ILLUMINANT", "ILLUMINATION", "OBSERVER", "MEASUREMENT_CONDITION", "COLORIMETRIC_CONDITIONS", "INSTRUMENTATION"];

    /// <summary>The header keywords a block carries, each kept as a string metric where the block published it.</summary>
    private static readonly string[] Keywords =
        ["FILE_DESCRIPTOR", "ORIGINATOR", "CREATED", "TARGET_TYPE", "INSTRUMENTATION", "MEASUREMENT_CONDITION", "PRINT_CONDITIONS", "MANUFACTURER"];

    /// <summary>
    /// The metric a CGATS.5 keyword is stored under, named CGATS_ and the keyword in upper case, so the same keyword is the same
    /// metric whatever case a file writes it in.
    /// </summary>
    public static string MetricId(string field) => "CGATS_" + field.ToUpperInvariant();

    /// <summary>
    /// Whether the bytes open like a CGATS.5 file - the keyword and the data its two sections must begin with.
    /// </summary>
    public static bool LooksLikeCgats(byte[] data)
    {
        // Only the first 32 KiB are decoded, so a file whose data format starts further in is not
        // recognised. A multibyte character cut at that boundary decodes to a replacement
        // character and does not affect the ASCII markers.
        var head = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 32768));
        return head.Contains("BEGIN_DATA_FORMAT", StringComparison.Ordinal) && head.Contains("BEGIN_DATA", StringComparison.Ordinal);
    }

    /// <summary>
    /// The file as text - UTF-8 when it decodes as it, Latin-1 when it does not, because CGATS.5 dates back to ASCII and one that
    /// spells a name or a comment out of that range writes it as a Windows code page, and the rows are numbers either way.
    /// </summary>
    private static string Decode(byte[] data)
    {
        try
        {
            // The throwing decoder is what makes the Latin-1 fallback reachable; a default
            // UTF8Encoding would substitute U+FFFD silently and never throw.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this branch cannot fail.
            return Encoding.Latin1.GetString(data);
        }
    }

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        // A file may hold several blocks, each a complete CGATS.5 of its own - a proofing run's solid inks and then its screens,
        // or a batch of samples - and each becomes the measurements it describes.
        var blocks = Parse(Decode(data));
        // Blocks are only produced at END_DATA, so a file that opens a data section but never
        // closes it also ends up here.
        if (blocks.Count == 0)
            throw new IOException("The file holds no CGATS data block.");
        // Every distinct first/last/step range seen across blocks gets its own spectral metric
        // definition at the end.
        var spectralSteps = new HashSet<(int First, int Last, int Step)>();
        var metrics = new Dictionary<string, Metric>();
        var measurements = new List<MeasurementComponentMetaTuple>();
        var results = new List<ImportResult>();
        for (var index = 0; index < blocks.Count; index++)
        {
            var block = blocks[index];
            var headerText = string.Join(" ", block.Keywords.Values);
            // The explicit condition keywords first, then the whole header - a file names its illuminant and observer in any of
            // them (ILLUMINANT, ILLUMINATION, WEIGHTING_FUNCTION, MEASUREMENT_CONDITION, COLORIMETRIC_CONDITIONS), and D50
            // at two degrees is the right guess where it names neither.
            var conditionsText = string.Join(" ", ConditionKeywords.Select(keyword => block.Keywords.GetValueOrDefault(keyword, "")));
            // Conditions needs both an illuminant and an observer in the same text, so the
            // narrower keyword text is tried first. The whole header is the fallback; null means
            // neither names both.
            var descriptor = Conditions(conditionsText) ?? Conditions(headerText);
            // The signature sorts keywords ignoring case and leaves out NUMBER_OF_SETS, so the
            // same block with more or fewer rows keeps the same stable keys. The field order stays
            // as written, so reordering DATA_FORMAT changes the signature.
            var signature = $"{string.Join("|", block.Keywords.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase).Where(entry => !entry.Key.Equals("NUMBER_OF_SETS", StringComparison.OrdinalIgnoreCase)).Select(entry => $"{entry.Key}={entry.Value}"))}|{string.Join(",", block.Fields)}";
            // An illuminant a condition keyword names without an observer is taken at two degrees, and D50/2° is the default where none
            // is named; both are used only for computing Lab from a spectrum. The L*a*b* branch
            // below attaches an illuminant only when the file named one.
            var conditions = descriptor ?? Conditions(conditionsText + " 2 deg") ?? new ColourConditions("D50", 2);
            // And how it was seen, as the whole header names it.
            var geometry = Geometry(headerText);

            // The fields NM_n or SPECTRAL_n keep their place: the reflectance a set published is the reflectance it is exchanged with.
            var spectral = block.Fields.Select((field, index) => (field, index, match: SpectralField().Match(field)))
                .Where(entry => entry.match.Success)
                .Select(entry => (int.Parse(entry.match.Groups[1].Success ? entry.match.Groups[1].Value : entry.match.Groups[2].Value, CultureInfo.InvariantCulture), entry.index))
                .OrderBy(entry => entry.Item1).ToList();
            // The step comes from the first two sorted wavelengths. For 400, 410 … 700 it is 10,
            // and every later gap must match it.
            var step = spectral.Count > 1 ? spectral[1].Item1 - spectral[0].Item1 : 0;
            // At least three bands are required, so a two-band set never counts as a spectrum. A
            // repeated wavelength gives a zero gap and fails the check.
            var evenlySpaced = spectral.Count > 2 && step > 0 && spectral.Zip(spectral.Skip(1)).All(pair => pair.Second.Item1 - pair.First.Item1 == step);

            int IndexOf(string name) => block.Fields.FindIndex(@field => @field.Equals(name, StringComparison.OrdinalIgnoreCase));
            var l = IndexOf("LAB_L");
            var a = IndexOf("LAB_A");
            var bStar = IndexOf("LAB_B");
            var id = IndexOf("SAMPLE_ID");
            var name = IndexOf("SAMPLE_NAME");
            var spectralIndexes = spectral.Select(entry => entry.index).ToHashSet();
            // Whether the block writes its spectral values as percentages.
            var percent = ColourRows.IsPercent(block.Rows.SelectMany(row => spectral.Where(entry => entry.Item2 < row.Count).Select(entry => TryNumber(row[entry.Item2], out var value) ? value : double.NaN)));
            var metricFields = block.Fields.Select((field, index) => (field, index))
                .Where(entry => !spectralIndexes.Contains(entry.index) && entry.index != l && entry.index != a && entry.index != bStar && entry.index != id && entry.index != name && !entry.field.StartsWith("LAB_", StringComparison.OrdinalIgnoreCase))
                .ToList();
            for (var row = 0; row < block.Rows.Count; row++)
            {
                var fields = block.Rows[row];
                // A row without a SAMPLE_ID cell is numbered from 1 in file order.
                var sample = id >= 0 && id < fields.Count ? fields[id] : (row + 1).ToString(CultureInfo.InvariantCulture);
                // With several blocks, the ID is prefixed "b1/", "b2/" … because sample IDs
                // usually restart in each block. A single-block file keeps the bare ID.
                var measurementId = blocks.Count > 1 ? $"b{index + 1}/{sample}" : sample;
                var sampleName = name >= 0 && name < fields.Count ? fields[name] : sample;
                var result = new ImportResult { MeasurementIdentifier = measurementId };
                try
                {
                    var components = new List<MeasurementComponent>();
                    if (evenlySpaced)
                    {
                        var values = spectral.Select(entry => Number(fields, entry.Item2)).ToArray();
                        // The spectrum is always stored in percent. A fraction of 0.42 becomes 42,
                        // and the division by 100 below returns 0.42 for the colorimetry.
                        var colorimetric = percent ? values : values.Select(value => value * 100).ToArray();
                        var first = spectral[0].Item1;
                        var lastEntry = spectral[^1].Item1;
                        spectralSteps.Add((first, lastEntry, step));
                        // The metric ID carries the range and step, so a 400–700/10 set and a
                        // 380–730/10 set stay separate metrics.
                        components.Add(ColourRows.Single(CxfMetrics.SpectralMetricId(first, lastEntry, step), colorimetric.ToList()));
                        var instrument = SpectralColorimetry.For(spectral.Select(entry => (double)entry.Item1).ToArray(), conditions, SpectralExtrapolation.None);
                        components.AddRange(ColourRows.Lab(instrument.Lab(colorimetric.Select(value => value / 100).ToArray())));
                        components.Add(ColourRows.Single("CXF_ILLUMINANT", conditions.Label));
                    }
                    else if (l >= 0 && a >= 0 && bStar >= 0)
                    {
                        components.AddRange(ColourRows.Lab(new CieLab(Number(fields, l), Number(fields, a), Number(fields, bStar))));
                        // Without a named condition no illuminant component is added, because the
                        // Lab's white point is then unknown.
                        if (descriptor is not null)
                            components.Add(ColourRows.Single("CXF_ILLUMINANT", descriptor.Label));
                    }

                    if (geometry is not null)
                        components.Add(ColourRows.Single("CXF_GEOMETRY", geometry));

                    // Every field of the row that is not the spectrum or the Lab block is a measurement or a reading the file
                    // published, kept as it read - a number as a number - under the CGATS_ name of its field, and gathered as a
                    // metric the exchange file carries.
                    foreach (var (fieldName, fieldIndex) in metricFields)
                    {
                        // A row shorter than DATA_FORMAT simply lacks the trailing fields rather
                        // than failing.
                        if (fieldIndex >= fields.Count) continue;
                        var metricId = MetricId(fieldName);
                        // A cell is stored as a number when it parses, and as its text otherwise,
                        // row by row.
                        var numeric = TryNumber(fields[fieldIndex], out var value);
                        components.Add(ColourRows.Single(metricId, numeric ? value : fields[fieldIndex]));
                        // TryAdd keeps the first definition. Whether the metric is Number or
                        // String follows the first row that reached it, even if later rows differ.
                        metrics.TryAdd(metricId, new Metric(metricId, "device", Names(fieldName), numeric ? DataTypes.Decimal : DataTypes.String,
                            DecimalPlaces: numeric ? 2 : null));
                    }

                    // And the keywords the file spoke, so its own header says as well as its block did.
                    foreach (var keyword in Keywords)
                        if (block.Keywords.TryGetValue(keyword, out var published) && published.Length > 0)
                        {
                            var metricId = MetricId(keyword);
                            components.Add(ColourRows.Single(metricId, published));
                            metrics.TryAdd(metricId, new Metric(metricId, "device", Names(keyword), DataTypes.String));
                        }

                    // A row counts as empty only when it has no spectrum, no Lab, no geometry, no
                    // extra fields and no header keywords.
                    if (components.Count == 0)
                        throw new IOException($"Set {sample} carries neither a spectrum nor L*a*b*.");
                    measurements.Add(ColourRows.Tuple(measurementId, ColourRows.StableKey("cgats", signature, $"{measurementId}|{sampleName}"), sampleName,
                        block.Keywords.GetValueOrDefault("FILE_DESCRIPTOR"), timestamp: null, comment: null, components: components));
                    results.Add(result with { Successful = true });
                }
                catch (Exception exception) when (exception is IOException or FormatException)
                {
                    Log.Error(exception, "CGATS import of a data block failed.");
                    results.Add(result with { Successful = false, ErrorMessage = exception.Message });
                }
            }
        }

        var metricModels = ColourRows.Metrics(spectralSteps);
        metricModels.AddRange(metrics.Values);
        // This runs after all blocks are gathered, because identifiers can collide across blocks.
        ColourRows.DistinctSourceIdentifiers(measurements);
        return Task.FromResult<ImportPayload>(new ImportPayload { Results = results, Measurements = measurements, Metrics = metricModels });
    }

    /// <summary>One data block of a CGATS.5 file: the keyworded header, the DATA_FORMAT naming the fields, and the rows that answer them.</summary>
    private sealed record Block(Dictionary<string, string> Keywords, List<string> Fields, List<List<string>> Rows);

    /// <summary>A CGATS.5 file's blocks - each a complete data block of its own, however many the file repeats.</summary>
    private static List<Block> Parse(string text)
    {
        var blocks = new List<Block>();
        // The keywords are not reset between blocks, so a later block inherits every keyword it
        // does not restate. The block stores a copy, so later changes do not reach earlier blocks.
        Dictionary<string, string> keywords = new(StringComparer.OrdinalIgnoreCase);
        // This tracks only which keywords the current block has named. It is cleared per block so
        // that WEIGHTING_FUNCTION appends within a block but replaces across blocks.
        var keywordOrder = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string>? fields = null;
        List<List<string>>? rows = null;
        var section = "keywords";
        // Any lone carriage return left after splitting is removed by Trim below.
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = StripComment(raw).Trim();
            if (line.Length == 0)
                continue;
            switch (section)
            {
                case "format":
                    // After the format, the parser returns to keyword mode, since keywords may sit
                    // between DATA_FORMAT and DATA.
                    if (line.Equals("END_DATA_FORMAT", StringComparison.OrdinalIgnoreCase)) { section = "keywords"; continue; }
                    fields!.AddRange(Tokens(line));
                    continue;
                case "data":
                    if (line.Equals("END_DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        // A block with no DATA_FORMAT gets an empty field list, so no field is
                        // recognised and each row fails as empty.
                        blocks.Add(new Block(new Dictionary<string, string>(keywords, StringComparer.OrdinalIgnoreCase), fields ?? [], rows!));
                        rows = null;
                        // The fields are kept after END_DATA, so a following block without its own
                        // DATA_FORMAT reuses them.
                        keywordOrder.Clear();
                        section = "keywords";
                        continue;
                    }
                    rows!.Add(Tokens(line).Select(DecimalPoint).ToList());
                    continue;
            }
            if (line.Equals("BEGIN_DATA_FORMAT", StringComparison.OrdinalIgnoreCase)) { fields = []; section = "format"; continue; }
            if (line.Equals("BEGIN_DATA", StringComparison.OrdinalIgnoreCase)) { rows = []; section = "data"; continue; }
            var meta = Tokens(line);
            // A keyword with no value, or whose name is not an identifier such as a stray number
            // row, is ignored.
            if (meta.Count < 2 || !Regex.IsMatch(meta[0], @"^[A-Za-z_][A-Za-z0-9_]*$"))
                continue;
            // A weighting function named again within one block is kept together with the first one rather than replacing it.
            var key = meta[0].ToUpperInvariant();
            var value = string.Join(" ", meta.Skip(1));
            // "WEIGHTING_FUNCTION ILLUMINANT, D50" followed by "WEIGHTING_FUNCTION OBSERVER, 2"
            // yields "ILLUMINANT, D50; OBSERVER, 2".
            keywords[key] = key == "WEIGHTING_FUNCTION" && keywordOrder.Contains(key) && keywords.TryGetValue(key, out var weighting)
                ? $"{weighting}; {value}"
                : value;
            keywordOrder.Add(key);
        }
        return blocks;
    }

    /// <summary>Drops a comment, but not a '#' a quoted string carries.</summary>
    private static string StripComment(string line)
    {
        var quoted = false;
        for (var index = 0; index < line.Length; index++)
        {
            // Each quote toggles the state, so a '#' between a pair of quotes stays. With an odd
            // number of quotes, everything after the last one is kept.
            if (line[index] == '"') quoted = !quoted;
            else if (line[index] == '#' && !quoted) return line[..index];
        }
        return line;
    }

    /// <summary>Splits a record on blanks, keeping a quoted run whole.</summary>
    private static List<string> Tokens(string line)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inQuote = false;
        var quotedToken = false;
        foreach (var character in line)
        {
            if (character == '"')
            {
                // Quote marks delimit tokens and are not copied into them, so "Cyan 100" becomes
                // Cyan 100.
                inQuote = !inQuote;
                quotedToken = true;
            }
            else if (!inQuote && (character == ' ' || character == '\t'))
            {
                // A quoted empty string counts as a token, though an unquoted run of blanks only separates.
                if (current.Length > 0 || quotedToken) { tokens.Add(current.ToString()); current.Clear(); quotedToken = false; }
            }
            else
            {
                current.Append(character);
            }
        }
        // This flushes the final token, including a trailing quoted empty string.
        if (current.Length > 0 || quotedToken) tokens.Add(current.ToString());
        return tokens;
    }

    /// <summary>A number written with a decimal comma, such as 4,92, rewritten with a decimal point.</summary>
    private static string DecimalPoint(string token) =>
        DecimalComma().IsMatch(token) ? token.Replace(',', '.') : token;

    /// <summary>A number the field publishes, if it is one - a NaN or an infinity is not taken as a value.</summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    private static double Number(List<string> row, int index)
    {
        // The field number in the message counts from 1, matching how a reader counts columns.
        if (index >= row.Count || !TryNumber(row[index], out var value))
            throw new FormatException($"Field {index + 1} is not a number.");
        return value;
    }

    /// <summary>
    /// An illuminant and observer a CGATS.5 condition names - the standard illuminants (A, C, D50 ... F-series, LED-B1 ...) and
    /// the observer in degrees. Null where either is absent, so a spectrum the condition does not define is not given one.
    /// </summary>
    public static ColourConditions? Conditions(string text)
    {
        var illuminant = IlluminantName().Match(text);
        var observer = ObserverAngle().Match(text);
        // F2, F7 and F11 become FL2, FL7 and FL11, so both spellings give one label, while
        // FL-names pass unchanged. Only the first match of each is used.
        return illuminant.Success && observer.Success
            ? new ColourConditions(illuminant.Value.StartsWith("FL", StringComparison.Ordinal) ? illuminant.Value
                : illuminant.Value.StartsWith('F') ? "FL" + illuminant.Value[1..] : illuminant.Value,
                int.Parse(observer.Groups[1].Value, CultureInfo.InvariantCulture))
            : null;
    }

    /// <summary>
    /// How a CGATS.5 condition says it was seen - a reflectance's geometry (45/0, d/8 ...) and the measurement condition an
    /// instrument encodes alongside it (M0, M1 ...). Both in one description, since a file names them in one keyword.
    /// </summary>
    public static string? Geometry(string text)
    {
        var parts = new List<string>();
        var geometry = GeometryText().Match(text);
        // The geometry is lower-cased so "D/8" and "d/8" give the same text. Combined with a
        // condition, the result reads like "45/0, M1".
        if (geometry != null && geometry.Success) parts.Add(geometry.Value.ToLowerInvariant());
        var measurement = MeasurementCondition().Match(text);
        if (measurement != null && measurement.Success) parts.Add(measurement.Value);
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    /// <summary>A CGATS.5 keyword or field named in a form a reader will show - the underscore written out, since CGATS keywords are not words.</summary>
    private static Dictionary<string, string> Names(string field)
    {
        var name = field.Replace('_', ' ');
        // The same text serves every culture, since a keyword has no translation.
        return new Dictionary<string, string> { ["en-US"] = name, ["en-GB"] = name, ["de-DE"] = name };
    }
}
