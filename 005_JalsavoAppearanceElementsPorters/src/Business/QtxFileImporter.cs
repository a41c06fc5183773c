using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Jalsavo.AppearanceElements.Porters.Cxf.Base.Colorimetry;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Schema;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Cxf.Business;

/// <summary>
/// Imports QTX text files: `key = value` lines under bracketed [STANDARD] and [BATCH] sections (an optional _DATA
/// suffix and section number allowed), named by STD_NAME / BAT_NAME and timestamped in UNIX seconds.
/// Standards are read before batches, and each named standard becomes a reference.
/// </summary>
public sealed partial class QtxFileImporter : IImporter
{
    public const string SchemaName = "QTX";

    /// <summary>
    /// Largest plausible UNIX seconds stamp; a missing or implausible QTX stamp (0 reads as the 1970 epoch) is not handed through.
    /// </summary>
    private const double MaxUnixSeconds = 253402300799; // 9999-12-31T23:59:59Z

    /// <summary>
    /// Groups: 1 is the kind, 2 the optional section number; a header without a number gets a
    /// generated one in Parse.
    /// </summary>
    [GeneratedRegex(@"^\[(STANDARD|BATCH)(?:_DATA)?(?:\s+(\d+))?\]$", RegexOptions.IgnoreCase)]
    private static partial Regex SectionHeader();

    /// <summary>
    /// A QTX container: the first twenty lines carry a bracketed STANDARD or BATCH section header.
    /// </summary>
    public static bool LooksLikeQtx(byte[] data) =>
        Encoding.Latin1.GetString(data, 0, Math.Min(data.Length, 4096)).Split('\n').Take(20).Any(line => SectionHeader().IsMatch(line.Trim()));

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        // Latin-1 reads every byte whatever the file holds outside ASCII.
        var sections = Parse(Encoding.Latin1.GetString(data));
        if (sections.Count == 0)
        {
            throw new IOException("The file holds no QTX standard or batch section.");
        }

        // The reflectance scale is judged once across every section.
        var percent = ColourRows.IsPercent(sections.SelectMany(section => ReadableNumbers(Value(section, section.IsStandard ? "STD_R" : "BAT_R")) ?? []));

        // Section numbers repeat between the standard and batch runs, so the source identifier is keyed on the kind,
        // the names and the timestamp, falling back to the section number when there is no timestamp or the key repeats.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var rasters = new HashSet<(int Start, int End, int Step)>();
        var measurements = new List<MeasurementComponentMetaTuple>();
        var results = new List<ImportResult>();
        var references = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Standards are handled before batches, whatever the file's order of sections.
        foreach (var section in sections.OrderByDescending(section => section.IsStandard))
        {
            var family = section.IsStandard ? "STD" : "BAT";
            var kindName = section.IsStandard ? "Standard" : "Batch";
            // The identifier is only unique per kind when section numbers are; "std1" and "bat1"
            // can both occur.
            var identifier = family.ToLowerInvariant() + section.Number;
            var result = new ImportResult
            {
                MeasurementIdentifier = identifier
            };
            try
            {
                var timestamp = Timestamp(Value(section, family + "_DATETIME"));
                var components = new List<MeasurementComponent>();

                // A spectrum needs at least two values.
                var reflectance = Numbers(Value(section, family + "_R"));
                if (reflectance is not null && reflectance.Count > 1)
                {
                    // Start and interval default to 400 and 10 nm.
                    var start = (int)Math.Round(Numbers(Value(section, family + "_REFLLOW"))?.FirstOrDefault() ?? 400);
                    var step = (int)Math.Round(Numbers(Value(section, family + "_REFLINTERVAL"))?.FirstOrDefault() ?? 10);

                    // The spectral row comes first, then its CIELAB rows, all under D65 / 10°.
                    components.AddRange(ColourRows.Spectrum(reflectance, start, step, StandardIlluminant.D65, StandardObserver.Deg10,
                        timestamp, rasters, percent));
                    components.Add(ColourRows.Single("CXF_ILLUMINANT", "D65/10°", timestamp));
                }

                // Measurement mode, viewing geometry and the kind of section.
                var (aperture, geometry) = Viewing(Value(section, family + "_VIEWING"));
                if (aperture is not null)
                {
                    components.Add(ColourRows.Single("CXF_APERTURE", aperture, timestamp));
                }

                if (geometry is not null)
                {
                    components.Add(ColourRows.Single("CXF_GEOMETRY", geometry, timestamp));
                }

                components.Add(ColourRows.Single("CXF_TYPE", kindName, timestamp));

                var standardName = Value(section, "STD_NAME");
                if (standardName is not null)
                {
                    components.Add(ColourRows.Single("CXF_STANDARD", standardName, timestamp));
                }

                // Kind and standard name alone are not a measurement, so a section without
                // spectrum or viewing data fails.
                if (components.All(component => component.SourceIdentifier is "CXF_TYPE" or "CXF_STANDARD"))
                {
                    throw new IOException(kindName + " " + section.Number + " carries no reflectance.");
                }

                // A batch without its own name falls back to the standard it is measured against.
                var rowName = section.IsStandard ? Value(section, "STD_NAME") : Value(section, "BAT_NAME") ?? Value(section, "STD_NAME");
                // Example: "Batch|B1|S1|2024-...Z" with a timestamp, or "Batch|B1|S1|#3" without
                // one.
                var sourceId = $"{kindName}|{rowName}|{standardName}|{(timestamp is { } stamp ? $"{stamp:O}" : $"#{section.Number}")}";
                if (!identifiers.Add(sourceId))
                {
                    // A repeated key gets the section number appended; if that also repeats, the
                    // same key is used twice.
                    sourceId += "|#" + section.Number;
                }

                measurements.Add(ColourRows.Tuple(identifier, ColourRows.StableKey("qtx", "", sourceId), rowName, standardName, timestamp,
                    Value(section, family + "_COMMENT"), components));
                // Each named standard becomes a reference to its first standard section.
                if (section.IsStandard && standardName is not null)
                {
                    // TryAdd keeps the first section for each name, comparing names without regard
                    // to case.
                    references.TryAdd(standardName, identifier);
                }
                results.Add(result with
                {
                    Successful = true
                });
            }
            catch (Exception ex) when (ex is IOException or FormatException)
            {
                Log.Error(ex, "QTX import of a measurement failed.");
                results.Add(result with
                {
                    Successful = false,
                    ErrorMessage = ex.Message
                });
            }
        }

        return Task.FromResult(new ImportPayload
        {
            Results = results,
            Measurements = measurements,
            Metrics = ColourRows.Metrics(rasters),
            References = references.Select(entry => new ReferenceDefinition
            {
                StandardMeasurementIdentifier = entry.Value,
                Name = entry.Key
            }).ToList()
        });
    }

    private sealed record Section(bool IsStandard, string Number, Dictionary<string, string> Values);

    private static List<Section> Parse(string text)
    {
        var sections = new List<Section>();
        Section? current = null;
        // Unnumbered sections are numbered "u0", "u1", … in file order across both kinds.
        var unnamed = 0;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            var header = SectionHeader().Match(line);
            if (header.Success)
            {
                var number = header.Groups[2].Success ? header.Groups[2].Value : $"u{unnamed++}";
                current = new Section(header.Groups[1].Value.Equals("STANDARD", StringComparison.OrdinalIgnoreCase), number, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                sections.Add(current);
                continue;
            }

            var equals = line.IndexOf('=');
            // Lines before the first header, and lines with no key before '=', are ignored.
            if (current is not null && equals > 0)
            {
                // The last assignment of a key in a section wins.
                current.Values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        return sections;
    }

    /// <summary>
    /// The trimmed text of a field without trailing commas, or null when the field is absent or empty.
    /// </summary>
    private static string? Value(Section section, string key)
    {
        if (!section.Values.TryGetValue(key, out var value))
        {
            return null;
        }

        // Trailing commas are removed before trimming, so "1,2, ," keeps a trailing space-comma;
        // Numbers drops such empty entries anyway.
        var trimmed = value.TrimEnd(',').Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// A field's numbers, or null with a warning when the text is not a number list.
    /// </summary>
    private static List<double>? ReadableNumbers(string? text)
    {
        try
        {
            return Numbers(text);
        }
        catch (FormatException ex)
        {
            Log.Warning(ex, "QTX value '{Text}' is not a number list; cell left empty.", text);
            return null;
        }
    }

    private static List<double>? Numbers(string? text)
    {
        if (text is null)
        {
            return null;
        }

        var values = new List<double>();
        // Empty entries are dropped, so "1,,2" gives two numbers and "," gives an empty list.
        foreach (var token in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                // One bad token fails the whole field rather than being skipped.
                throw new FormatException($"\"{token}\" is not a number.");
            }

            values.Add(value);
        }

        return values;
    }

    private static DateTimeOffset? Timestamp(string? text)
    {
        var value = Numbers(text)?.FirstOrDefault();
        // Fractional seconds are truncated; zero, negative and values past the maximum yield no
        // timestamp.
        return value is > 0 and <= MaxUnixSeconds ? DateTimeOffset.FromUnixTimeSeconds((long)value.Value) : null;
    }

    /// <summary>
    /// Reads the viewing text token by token, spaces and commas separating and case ignored: the measurement mode
    /// (LAV, MAV, SAV, USAV or XLAV) as the aperture, and the specular setting (SCI or SCE), the geometry and the
    /// UV setting joined as the geometry.
    /// </summary>
    private static (string? Aperture, string? Geometry) Viewing(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return (null, null);
        }

        var tokens = text.ToUpperInvariant().Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);

        var measurementMode = tokens.FirstOrDefault(token => token is "LAV" or "MAV" or "SAV" or "USAV" or "XLAV");
        var parts = new List<string>();
        // Despite the name, this holds the specular setting, which goes into the geometry text.
        var aperture = tokens.FirstOrDefault(token => token is "SCI" or "SCE");
        if (aperture is not null)
        {
            parts.Add(aperture);
        }
        // Tokens starting with '%' are excluded so percentage notation is not taken as a geometry.
        var geometry = tokens.FirstOrDefault(token => token.Contains('/') && !token.StartsWith('%'));
        if (geometry is not null)
        {
            // After lowercasing, the replace cannot match an uppercase "D/", so the geometry stays
            // all lowercase.
            parts.Add(geometry.ToLowerInvariant().Replace("D/", "d/", StringComparison.Ordinal));
        }
        var uvIndex = Array.IndexOf(tokens, "UV");
        // A trailing "UV" with nothing after it adds no UV part.
        if (uvIndex >= 0 && uvIndex + 1 < tokens.Length)
        {
            parts.Add(tokens[uvIndex + 1] switch
            {
                "INC" or "INCL" or "INCLUDED" => "UV included",
                "EXC" or "EXCL" or "EXCLUDED" => "UV excluded",
                var other => "UV " + other.ToLowerInvariant()
            });
        }

        return (measurementMode, parts.Count > 0 ? string.Join(", ", parts) : null);
    }
}
