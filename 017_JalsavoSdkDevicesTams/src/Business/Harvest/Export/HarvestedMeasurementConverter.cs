/*
 * Turns one finished harvest (its manifest, the bundle JSON and the harvested files) into a single
 * MeasurementComponent tree. RES map parsing and plot encoding start on a background task while
 * the bundle is mapped onto a TamsCompositeResultDto and handed to the existing DTO converter. The
 * call then waits for the maps and attaches three things: a files container holding every non-map
 * file plus the bundle itself, one plot-JSON file per map under a unique id, and band,
 * measurement-id and harvest-level metrics. ToResultDto parses the bundle on its own, and
 * AddBandValues parses it again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Jalsavo.AppearanceElements.Porters.Devices;
using Jalsavo.AppearanceElements.Porters.Devices.Res;
using Jalsavo.AppearanceElements.Porters.Devices.Tams;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.Sdk.Devices.Business.Attributes;
using Jalsavo.Sdk.Devices.Business.Helpers;
using Jalsavo.Sdk.Devices.Business.Models;
using Jalsavo.Sdk.Devices.Tams.Business.Converters;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;
using Jalsavo.Sdk.Devices.Tams.Models;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest.Export;

/// <summary>
/// Converts a self-contained harvest into the common composite component shared by every device importer.
/// Transition bridge: the scalar containers become a TamsCompositeResultDto for the existing converter,
/// the RES maps are added with stable MIMP ids, and spectra/raw-map bytes are attached.
/// </summary>
internal static partial class HarvestedMeasurementConverter
{
    /// <summary>
    /// Synthetic container for artifacts (RES spectra, the first-class bundle) without an output id:
    /// they keep their original filenames and no metric keys, and a pre-output parse of them works unchanged.
    /// Raw slides stay selectable through <see cref="RawMapMimeType"/> regardless.
    /// </summary>
    public const string FilesContainer = "harvestFiles";
    /// <summary>
    /// Metric id whose value is the raw manifest measurement id, added last by ToComponent.
    /// </summary>
    public const string MeasIdMetric = "TAMS_MEAS_ID";
    public const string HarvestLevelMetric = "TAMS_HARVEST_LEVEL";
    /// <summary>
    /// MIME type given to every .res file that lands in the files container, including phase maps
    /// and RES files that fail to parse.
    /// </summary>
    public const string RawMapMimeType = "application/x-tams-res";

    /// <summary>
    /// Maps bundle column names onto DTO property names before lookup in ValueProperties. For
    /// example, a column "lw" resolves to LongWave because the comparer ignores case; columns
    /// without an alias are looked up under their own name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ColumnAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Sharpness_Q"] = nameof(TamsCompositeResultDto.SharpnessQ),
        ["LW"] = nameof(TamsCompositeResultDto.LongWave),
        ["SW"] = nameof(TamsCompositeResultDto.ShortWave),
        ["T"] = nameof(TamsCompositeResultDto.Tension),
        ["ORa"] = nameof(TamsCompositeResultDto.OpticalRa),
        ["ORq"] = nameof(TamsCompositeResultDto.OpticalRq)
    };
    /// <summary>
    /// Bundle columns that carry identity, orientation or table metadata rather than values, so
    /// ApplyResults never tries to store them as numbers. Spectra is listed here because it is
    /// consumed separately through TamsDimensionSpectrum.
    /// </summary>
    private static readonly IReadOnlySet<string> NonValueColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "ID", "MEAS_ID", "Timestamp", "ITERATION", "SURFACE_TYPE", "Surf_ori", "Dev_ori", "DETAILS", "_table", "Spectra" };
    /// <summary>
    /// Built once by reflection: every writable float? or int? property of the DTO whose DbInfo
    /// attribute names exactly one hierarchical container, either highgloss or lowgloss. Only these
    /// properties can be filled from bundle columns.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PropertyInfo> ValueProperties =
        typeof(TamsCompositeResultDto).GetProperties()
            .Where(property => property.CanWrite
                && (property.PropertyType == typeof(float?) || property.PropertyType == typeof(int?))
                && property.GetCustomAttributes<DbInfo>().Any(info => info.HierarchicalContainers is [ "highgloss" or "lowgloss" ]))
            .ToDictionary(property => property.Name, StringComparer.OrdinalIgnoreCase);
    /// <summary>Columns emitted per texture band: the five quadrant BF values and the two BRDF averages.</summary>
    private static readonly IReadOnlySet<string> BandColumns = new HashSet<string>(StringComparer.Ordinal)
        { "OVERALL", "A", "B", "C", "D", "E", "LW", "SW" };

    /// <summary>
    /// The map task has to start first so that parsing overlaps with building the DTO. Its result
    /// is awaited only after the converter has run.
    /// </summary>
    public static MeasurementComponent ToComponent(
        HarvestCompletion completion,
        string bundleJson,
        IReadOnlyDictionary<string, byte[]> files)
    {
        // RES parsing + plot-JSON serialization of every map: CPU work, off-thread in parallel.
        var mapsTask = Task.Run(() => PlotMaps(files));

        // The DTO is built from the bundle alone; the maps are not involved at this point.
        var dto = ToResultDto(completion, bundleJson, files);
        var converter = new TamsMeasurementComponentToResultConverter();
        // A null component is turned into an exception that names the measurement id.
        var component = converter.ConvertToMeasurementComponent(dto)
            ?? throw new InvalidOperationException($"The measurement {completion.Manifest.MeasId} produced no component.");
        // Runs before the files container and the map files are added, so only children produced
        // by the converter are retyped.
        TypePngImages(component);

        // Blocks until every map is parsed. Any exception other than IOException from PlotMaps is
        // raised here.
        var maps = mapsTask.GetAwaiter().GetResult();
        var filesComponent = new MeasurementComponent
        {
            Type = MeasurementTypes.Container,
            SourceIdentifier = FilesContainer,
            Name = FilesContainer,
            Components = new List<MeasurementComponent>()
        };
        // Files already turned into maps are left out, and the bundle is added as bundle.json.
        // Ordinal sorting gives a deterministic child order.
        foreach (var (fileName, content) in files.Where(file => !maps.ContainsKey(file.Key))
                     .Append(new KeyValuePair<string, byte[]>("bundle.json", Encoding.UTF8.GetBytes(bundleJson)))
                     .OrderBy(file => file.Key, StringComparer.Ordinal))
        {
            // These files keep their original names as ids and carry no metric keys.
            filesComponent.Components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.File,
                SourceIdentifier = fileName,
                Name = fileName,
                Data = new FileBinaryData { FileIdentifier = null, Filename = fileName, MimeType = MimeType(fileName), BinaryData = content }
            });
        }

        // The converter may leave Components null, so the list is created before anything is
        // appended.
        component.Components ??= new List<MeasurementComponent>();
        component.Components.Add(filesComponent);

        // RES maps read by the in-process plotter: MIMP carries the plot JSON, charts plot without pixels.
        var mapIdsApplied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting by file name fixes which of two colliding ids keeps the plain form.
        foreach (var (fileName, (map, jsonBytes)) in maps.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            // When two maps resolve to the same id, the later one in sort order gets its
            // upper-cased file stem appended. For example, a.res and b.res both mapping to RES_X
            // become RES_X and RES_X_B.
            var id = MapId(fileName, map);
            if (!mapIdsApplied.Add(id))
            {
                id = $"{id}_{Path.GetFileNameWithoutExtension(fileName).ToUpperInvariant()}";
                mapIdsApplied.Add(id);
            }

            // The stored file name switches to .json because the payload is the plot JSON, not the
            // RES bytes.
            component.Components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.File,
                SourceIdentifier = id,
                Name = id,
                Data = new FileBinaryData { FileIdentifier = null, Filename = Path.ChangeExtension(fileName, ".json"), MimeType = "application/json", BinaryData = jsonBytes }
            });
        }

        // Band metrics, then the measurement id and the level name, are appended after all files.
        AddBandValues(component, bundleJson);
        AddValue(component, MeasIdMetric, completion.Manifest.MeasId);
        AddValue(component, HarvestLevelMetric, LevelName(completion.Level));
        return component;
    }

    /// <summary>
    /// Only the per-band quadrant results have container names; the algorithm itself is carried by the values.
    /// </summary>
    private static void AddBandValues(MeasurementComponent component, string bundleJson)
    {
        // Only the "results" array is read. A missing or non-array value adds no metrics.
        using var document = JsonDocument.Parse(bundleJson);
        if (!document.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Unlike ToResultDto, which reads only the first container, every container in the array
        // is checked here.
        foreach (var container in results.EnumerateArray())
        {
            if (container.ValueKind != JsonValueKind.Object || !container.TryGetProperty("_table", out var table))
            {
                continue;
            }

            // The table name has "_Results" removed and is then classified. For example,
            // "XYZ_TEXTURE_T_Results" becomes "XYZ_TEXTURE_T", which gives the prefix "RT_T".
            var prefix = BandPrefix((table.GetString() ?? "").Replace("_Results", "", StringComparison.Ordinal));
            if (prefix is null)
            {
                continue;
            }

            foreach (var column in container.EnumerateObject())
            {
                // Column names are upper-cased because BandColumns compares ordinally.
                var name = column.Name.ToUpperInvariant();
                if (BandColumns.Contains(name) && TryNumber(column.Value, out var value))
                {
                    // OVERALL takes the bare prefix and the other columns are suffixed. For
                    // example, "overall" becomes RT_T and "a" becomes RT_T_A.
                    var id = name == "OVERALL" ? prefix : $"{prefix}_{name}";
                    component.Components.Add(new MeasurementComponent { Type = MeasurementTypes.Metric, SourceIdentifier = id, Name = id, Timestamp = component.SourceTimestamp, Data = new SingleMeasurementData { Value = (float)value } });
                }
            }
        }
    }

    /// <summary>
    /// Band algorithms are recognised only by suffix: _CURVATURE_K gives RT_K, _TEXTURE_T gives
    /// RT_T, and anything else gives null, which also tells ToResultDto to apply the scalar
    /// results.
    /// </summary>
    private static string? BandPrefix(string algorithm)
        => algorithm.EndsWith("_CURVATURE_K", StringComparison.OrdinalIgnoreCase) ? "RT_K"
            : algorithm.EndsWith("_TEXTURE_T", StringComparison.OrdinalIgnoreCase) ? "RT_T"
            : null;

    /// <summary>PNG artifacts are typed for the client's Base64 decode; the DTO converter knows nothing of the harvest.</summary>
    private static void TypePngImages(MeasurementComponent component)
    {
        // Walks the whole tree recursively. A null child list counts as empty.
        foreach (var child in component.Components ?? [])
        {
            // An octet-stream payload becomes image/png only when it is longer than eight bytes
            // and its first four bytes match the PNG signature.
            if (child.Data is FileBinaryData { MimeType: "application/octet-stream" } data && data.BinaryData is { Length: > 8 } someContent && someContent[0] == 0x89 && someContent[1] == 0x50 && someContent[2] == 0x4E && someContent[3] == 0x47)
            {
                // The record "with" expression swaps in a new data object instead of changing the
                // existing one.
                child.Data = data with { MimeType = "image/png" };
            }

            TypePngImages(child);
        }
    }

    /// <summary>
    /// Parses and plot-encodes every RES map in parallel.
    /// </summary>
    private static Dictionary<string, (ResFile Map, byte[] PlotJson)> PlotMaps(IReadOnlyDictionary<string, byte[]> files)
    {
        // A candidate needs a .res extension, must not be a phase map, and must pass the RES
        // header check. Everything else stays in the files container.
        var candidates = files.Where(file => file.Key.EndsWith(".res", StringComparison.OrdinalIgnoreCase)
            && !HarvestContent.IsPhaseMap(file.Key) && ResFileReader.LooksLikeResFile(file.Value)).ToArray();
        // Results are written by index into a nullable array, so parallel workers never share a
        // collection and candidate order is kept.
        var converted = new (ResFile Map, byte[] PlotJson)?[candidates.Length];
        Parallel.For(0, candidates.Length, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, index =>
        {
            try
            {
                // Parsing and plot encoding happen together, so a failure in either one leaves the
                // slot null.
                var map = ResFileReader.Read(candidates[index].Value);
                converted[index] = (map, ResFileImporter.PlotJson(map));
            }
            catch (IOException)
            {
                // A corrupt candidate is skipped; the remaining maps import.
            }
        });

        // Only slots that were filled are copied, keyed by their original file name, which is what
        // ToComponent uses to exclude them from the files container.
        var maps = new Dictionary<string, (ResFile Map, byte[] PlotJson)>(StringComparer.Ordinal);
        for (var index = 0; index < candidates.Length; index++)
        {
            if (converted[index] is { } entry)
            {
                maps[candidates[index].Key] = entry;
            }
        }

        return maps;
    }

    /// <summary>The standing maps keep their established ids; texture bands answer to RES_TEXTURE_&lt;BAND&gt;.</summary>
    private static string MapId(string fileName, ResFile map)
    {
        // The stem altBF is matched case-insensitively and always maps to the fixed
        // filtered-altitude id, ahead of any other rule.
        if (string.Equals(Path.GetFileNameWithoutExtension(fileName), "altBF", StringComparison.OrdinalIgnoreCase))
        {
            return "RES_ALTITUDE_FILTERED";
        }

        // Band file names take priority. Other files fall back to an id chosen from the map's
        // surface data type and file name.
        return TextureBandMapId(fileName) ?? TamsResultIds.ForMap(map.SurfaceDataType, fileName);
    }

    /// <summary>
    /// The texture band map id, or null when the file is not a band map.
    /// </summary>
    internal static string? TextureBandMapId(string fileName)
    {
        // Strips both directory and extension, so "dir/Texture_Band_A.res" yields
        // "Texture_Band_A".
        var stem = Path.GetFileNameWithoutExtension(fileName);
        if (!stem.StartsWith("Texture_Band_", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Skips the 13-character "Texture_Band_" prefix. For example, "Texture_Band_a_xy" gives
        // ["A", "XY"].
        var parts = stem[13..].ToUpperInvariant().Split('_');
        // Accepted forms are a band column other than OVERALL, optionally followed by Y or XY. So
        // Texture_Band_LW gives RES_TEXTURE_LW, while Texture_Band_OVERALL and Texture_Band_A_Z
        // give null.
        var recognised = parts is [ var band, ..] && parts.Length <= 2 && BandColumns.Contains(band) && band != "OVERALL"
            && (parts.Length == 1 || parts[1] is "Y" or "XY");
        return recognised ? $"RES_TEXTURE_{string.Join("_", parts)}" : null;
    }

    /// <summary>
    /// The metric takes its timestamp from the parent's SourceTimestamp and stores the string value
    /// as given.
    /// </summary>
    private static void AddValue(MeasurementComponent component, string id, string value)
        => component.Components.Add(new MeasurementComponent { Type = MeasurementTypes.Metric, SourceIdentifier = id, Name = id, Timestamp = component.SourceTimestamp, Data = new SingleMeasurementData { Value = value } });

    /// <summary>
    /// Known levels get fixed lower-camel names. Any other value falls back to its enum name.
    /// </summary>
    private static string LevelName(HarvestLevel level) => level switch
    {
        HarvestLevel.Rows => "rows",
        HarvestLevel.Maps => "maps",
        HarvestLevel.MapsSurface => "mapsSurface",
        HarvestLevel.Full => "full",
        _ => level.ToString()
    };

    /// <summary>Builds the scalar surface the existing converter consumes from the bundle JSON.</summary>
    public static TamsCompositeResultDto ToResultDto(HarvestCompletion completion, string bundleJson, IReadOnlyDictionary<string, byte[]> files)
    {
        // Only the first results container supplies the algorithm and the scalar values. An empty
        // or missing array leaves results at default, so the algorithm falls back to the manifest.
        using var document = JsonDocument.Parse(bundleJson);
        var root = document.RootElement;
        var manifest = completion.Manifest;
        root.TryGetProperty("measurement", out var measurement);
        var results = root.TryGetProperty("results", out var candidate) && candidate.ValueKind == JsonValueKind.Array && candidate.GetArrayLength() > 0 ? candidate[0] : default;
        var algorithm = results.ValueKind == JsonValueKind.Object && results.TryGetProperty("_table", out var table) && table.GetString() is { } tableName
            ? tableName.Replace("_Results", "", StringComparison.Ordinal)
            : manifest.Algo ?? "";
        // When the measurement id holds no parsable timestamp, Identifier falls back to the raw id
        // and DateCreated to the current local time.
        var timestamp = LocalTime(manifest.MeasId);
        var dto = new TamsCompositeResultDto
        {
            SourceId = StableId(manifest.MeasId),
            Identifier = timestamp?.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) ?? manifest.MeasId,
            InstrumentSn = completion.Serial,
            Batch = manifest.Batch.ToString(CultureInfo.InvariantCulture),
            Count = manifest.Count.ToString(CultureInfo.InvariantCulture),
            ModuleId = ModuleId(algorithm),
            ResultType = manifest.Count == 0 ? "Average" : "Measurement",
            UserComments = manifest.Count == 0 ? "Combined Average" : "",
            DateCreated = timestamp ?? DateTime.Now
        };
        ApplyProject(dto, root);
        // Band algorithms skip the scalar columns, because AddBandValues turns their values into
        // RT_K or RT_T metrics instead.
        if (results.ValueKind == JsonValueKind.Object && BandPrefix(algorithm) is null)
        {
            ApplyResults(dto, results, algorithm);
        }
        ApplyImages(dto, files);
        return dto;
    }

    private static void ApplyProject(TamsCompositeResultDto dto, JsonElement root)
    {
        // Project metadata lives in the "car" array of field/value pairs. Without it the manifest
        // batch stays in place.
        if (!root.TryGetProperty("car", out var car) || car.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var meta = new List<(string Field, string? Value)>();
        foreach (var entry in car.EnumerateArray())
        {
            var field = entry.TryGetProperty("field", out var fieldElement) ? fieldElement.GetString() ?? "" : "";
            // ToString keeps non-string values such as numbers as their raw text. A missing value
            // becomes null.
            var value = entry.TryGetProperty("value", out var valueElement) ? valueElement.ToString() : null;
            if (string.Equals(field, "ucid", StringComparison.OrdinalIgnoreCase))
            {
                dto.UCID = value;
            }
            else if (string.Equals(field, "serial", StringComparison.OrdinalIgnoreCase))
            {
                // The marker "not_set" is stored as an empty string.
                dto.ProjectSerial = value == "not_set" ? "" : value;
            }
            else
            {
                meta.Add((field, value));
            }
        }

        if (meta.Count > 0)
        {
            // The first unclaimed metadata entry overrides the manifest batch number.
            dto.Batch = meta[0].Value == "not_set" ? "" : meta[0].Value;
        }

        // At most 15 remaining fields are copied into the numbered title and item properties, in
        // array order.
        for (var index = 0; index < Math.Min(meta.Count, 15); index++)
        {
            typeof(TamsCompositeResultDto).GetProperty($"FieldTitle{index + 1}")!.SetValue(dto, meta[index].Item1);
            typeof(TamsCompositeResultDto).GetProperty($"FieldItem{index + 1}")!.SetValue(dto, meta[index].Item2);
        }
    }

    private static void ApplyResults(TamsCompositeResultDto dto, JsonElement results, string algorithm)
    {
        // For the two gloss survey algorithms the Doi column is ignored.
        var glossSurvey = algorithm is "CC_GLOSS" or "EC_RM_GLOSS";
        if (results.TryGetProperty("Spectra", out var spectra) && spectra.ValueKind == JsonValueKind.Array)
        {
            // Non-numeric spectrum entries become NaN, so positions in the list still line up with
            // their indices.
            TamsDimensionSpectrum.Apply(dto, spectra.EnumerateArray()
                .Select(value => value.ValueKind == JsonValueKind.Number ? value.GetSingle() : float.NaN).ToList());
        }

        foreach (var column in results.EnumerateObject())
        {
            if (NonValueColumns.Contains(column.Name) || (glossSurvey && string.Equals(column.Name, "Doi", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var target = ColumnAliases.GetValueOrDefault(column.Name, column.Name);
            if (ValueProperties.TryGetValue(target, out var property) && TryNumber(column.Value, out var value))
            {
                // Integer targets are rounded with Math.Round's default banker's rounding, so 2.5
                // becomes 2 and 3.5 becomes 4. Float targets are narrowed from double.
                property.SetValue(dto, property.PropertyType == typeof(int?) ? (object)(int)Math.Round(value) : (float)value);
            }
        }
    }

    /// <summary>
    /// The plottable map over an artifact: aft's strictly-validating RES reader (bounds, pixel size, endianness,
    /// orientation, absent-map element sizes) first, the bf codec fallback for the files aft rejects.
    /// </summary>
    private static ResMap? CurvatureMap(byte[]? file)
    {
        // The strict reader is tried first. Only when it returns null does the byte-level RES
        // check decide whether the fallback is attempted.
        if (ResMap.TryRead(file) is { } map)
        {
            return map;
        }

        if (file is null || !ResFileReader.LooksLikeResFile(file))
        {
            return null;
        }

        try
        {
            var parsed = ResFileReader.Read(file);
            // The parsed values are copied into a raw byte buffer at eight bytes per value, in
            // memory order.
            var bytes = new byte[parsed.Values.Length * 8];
            Buffer.BlockCopy(parsed.Values, 0, bytes, 0, bytes.Length);
            return new ResMap(parsed.Columns, parsed.Lines, bytes);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Live (pixels==0) map plot over the raw aft RES artifacts: raw doubles, no pixel quantisation.</summary>
    private static _3DPlotData? LiveMap(byte[]? file)
    {
        // Input that fails the RES check, or that throws IOException while parsing, returns null
        // instead of throwing.
        if (file is null || !ResFileReader.LooksLikeResFile(file))
        {
            return null;
        }

        ResFile parsed;
        try
        {
            parsed = ResFileReader.Read(file);
        }
        catch (IOException)
        {
            return null;
        }

        var values = new float[parsed.Columns * parsed.Lines];
        for (var line = 0; line < parsed.Lines; line++)
        {
            var fileRow = (parsed.Lines - 1 - line) * parsed.Columns;
            for (var column = 0; column < parsed.Columns; column++)
            {
                values[(line * parsed.Columns) + column] = (float)parsed.Values[fileRow + column];
            }
        }

        return new _3DPlotData(values)
        {
            Columns = parsed.Columns,
            Rows = parsed.Lines,
            MinValue = values.Min(),
            MaxValue = values.Max(),
            PixelSizeX = parsed.PixelSizeX,
            PixelSizeY = parsed.PixelSizeY,
            DataUnit = parsed.DataUnit,
            NumericType = 0
        };
    }

    /// <summary>
    /// CC_ algorithms map to HighGloss and EC_RM_ algorithms to LowGloss, both matched
    /// case-insensitively. Anything else is used unchanged as the module id.
    /// </summary>
    private static string ModuleId(string algorithm)
        => algorithm.StartsWith("CC_", StringComparison.OrdinalIgnoreCase) ? "HighGloss"
            : algorithm.StartsWith("EC_RM_", StringComparison.OrdinalIgnoreCase) ? "LowGloss"
            : algorithm;

    /// <summary>
    /// Takes the 14 characters that end four characters before the end of the id, which skips a
    /// four-character suffix. Any parse failure, or an id shorter than 18 characters, gives null.
    /// </summary>
    private static DateTime? LocalTime(string measId)
        => measId.Length >= 18 && DateTime.TryParseExact(measId[^18..^4], "yyyyMMddHHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;

    /// <summary>
    /// MD5 of the prefixed id fills exactly the 16 bytes a Guid needs. The "N" format writes it as
    /// 32 hex digits with no dashes.
    /// </summary>
    private static string StableId(string measId)
        => new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"tams-harvest:{measId}"))).ToString("N");

    private static bool TryNumber(JsonElement value, out double number)
    {
        number = 0;
        // Numbers may arrive as JSON numbers or as invariant-culture strings. NaN and infinities
        // are rejected in both cases, so a string such as "NaN" returns false.
        return value.ValueKind switch
        {
            JsonValueKind.String => double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number),
            JsonValueKind.Number => value.TryGetDouble(out number) && double.IsFinite(number),
            _ => false
        };
    }

    /// <summary>
    /// The surface image is the one picture the DTO carries from the harvested files: an 8-bit
    /// grey bitmap re-encoded as PNG, as the live link stores it.
    /// </summary>
    private static void ApplyImages(TamsCompositeResultDto dto, IReadOnlyDictionary<string, byte[]> files)
    {
        // The first name in SurfaceImageFiles order that exists (compared case-insensitively) and
        // decodes as a grey bitmap wins. Later candidates are ignored.
        foreach (var name in HarvestContent.SurfaceImageFiles)
        {
            // When no key matches, FirstOrDefault returns a default pair whose Value is null.
            var file = files.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            if (file is not null && GreyBitmap.TryRead(file) is { } bitmap)
            {
                dto.SurfaceImage = PngEncoder.EncodeGray8(bitmap.Pixels, bitmap.Width, bitmap.Height);
                return;
            }
        }
    }

    /// <summary>
    /// The extension is lower-cased, so ".TIFF" gives image/tiff. Unknown extensions become
    /// octet-stream.
    /// </summary>
    private static string MimeType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".bmp" => "image/bmp",
        ".tif" or ".tiff" => "image/tiff",
        ".csv" => "text/csv",
        ".txt" => "text/plain",
        ".json" => "application/json",
        ".res" => RawMapMimeType,
        _ => "application/octet-stream"
    };
}
