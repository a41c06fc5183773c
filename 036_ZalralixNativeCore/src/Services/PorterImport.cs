/*
 * Detection wraps the file name, bytes and sibling lookup in a PorterFile, asks each importer of
 * every successfully loaded porter for a confidence, and returns the sorted candidates. Importer
 * wraps a chosen candidate in an Adapter that runs the porter into a fresh PorterImportContext on
 * each call. The adapter turns each measurement into a meta tuple of value and file components,
 * plus components that identify the porter, and returns them with the context's metrics and three
 * hidden technical metrics. Heightmaps become JSON plot files through PlotJson, and Describe
 * renders values as invariant-culture text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Zalralix.Porters;
using Zalralix.Services.Porters;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Schema;

namespace Zalralix.NativeCore.Services;

// Connects loaded porters to the import pipeline: detection asks every importer of every
// loaded porter whether it recognises a file, and importing turns a porter's measurements
// into measurement tuples plus the metrics that describe them.
public static class PorterImport
{
    /// <summary>
    /// Each id is both the MetricId of a hidden metric added in Metrics and the component id
    /// written in Tuple, so both places must keep using the same constant.
    /// </summary>
    public const string PorterIdMetric = "PORTER_ID";
    public const string PorterVersionMetric = "PORTER_VERSION";
    public const string PorterSourceHashMetric = "PORTER_SOURCE_HASH";

    // A file can satisfy more than one porter, so every candidate is returned, ordered
    // most-confident first with the label breaking ties.
    public static List<PorterCandidate> Detect(IEnumerable<LoadedPorter> porters, string fileName, byte[] data, Func<string, byte[]?> sibling)
    {
        PorterFile file = new(fileName, data, sibling);
        List<PorterCandidate> candidates = [];
        // Porters that did not load are skipped entirely, so their importers are never asked.
        foreach (LoadedPorter porter in porters.Where(porter => porter.Succeeded))
        {
            foreach (PorterImporter importer in porter.Importers)
            {
                PorterConfidence confidence;
                try
                {
                    // Every importer that returns a confidence becomes a candidate, whatever the
                    // value; nothing here drops weak matches.
                    confidence = importer.Detect(file);
                }
                catch (Exception ex)
                {
                    RLog.Warning("Porter {Porter} failed to detect {File}: {Message}",
                        porter.Title, fileName, ex.Message);
                    // A throwing importer only costs its own candidate, so one faulty porter
                    // cannot stop detection by the others.
                    continue;
                }
                candidates.Add(new PorterCandidate(porter, importer, confidence));
            }
        }
        // LINQ ordering is stable, so candidates with equal confidence and labels that differ only
        // in case keep porter order, then importer order.
        return [.. candidates
            .OrderByDescending(candidate => candidate.Confidence)
            .ThenBy(candidate => candidate.Label, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// No import work happens here; the adapter captures the token and passes it to a new context
    /// on every import call.
    /// </summary>
    public static IImporter Importer(PorterCandidate candidate, string fileName, Func<string, byte[]?> sibling, CancellationToken cancellationToken)
        => new Adapter(candidate, fileName, sibling, cancellationToken);

    // Hidden string metrics that record which porter produced a measurement.
    private static Metric Technical(string id, string english, string german) => new(
        MetricId: id,
        Category: "device",
        Names: new Dictionary<string, string> { ["en-US"] = english, ["en-GB"] = english, ["de-DE"] = german },
        DataType: DataTypes.String,
        DisplayMode: DisplayMode.Hidden);

    public static Metric ToMetric(PorterMetric metric)
    {
        Dictionary<string, string> localisation = new()
        {
            ["en-US"] = metric.Name,
            ["en-GB"] = metric.Name,
        };
        // Porter-supplied names override the two English defaults built from metric.Name and add
        // any other cultures.
        foreach ((string culture, string name) in metric.Names) localisation[culture] = name;
        (DataTypes Type, bool? IsArray, string? Legend) = metric.Type switch
        {
            PorterValueType.Number => (DataTypes.Decimal, null, null),
            PorterValueType.Text => (DataTypes.String, null, null),
            PorterValueType.Integer => (DataTypes.Integer, null, null),
            PorterValueType.NumberArray => (DataTypes.Decimal, true, null),
            PorterValueType.File => (DataTypes.Binary, null, null),
            PorterValueType.Heightmap => (DataTypes.Binary, (bool?)null, "heightmap:rainbow"),
            _ => (DataTypes.String, null, null),
        };
        // Any display setting other than Hidden or Normal leaves display unset.
        DisplayMode? display = metric.Display switch
        {
            PorterDisplay.Hidden => DisplayMode.Hidden,
            PorterDisplay.Normal => DisplayMode.Visible,
            _ => null,
        };
        // Unit, decimal places and description pass through unchanged from the porter metric.
        return new Metric(
            MetricId: metric.Id,
            Category: metric.Category,
            Names: localisation,
            DataType: Type,
            Unit: metric.Unit,
            DecimalPlaces: metric.Decimals,
            Notes: metric.Description,
            DisplayMode: display,
            IsArray: IsArray,
            VisualRepresentation: Legend);
    }

    // Serialises a heightmap as plot JSON; non-finite heights are written as 0 and left
    // out of the min/max range.
    public static byte[] PlotJson(PorterHeightmap map)
    {
        using MemoryStream stream = new(map.Heights.Length * 10 + 256);
        // The inner using disposes the writer, which flushes its buffered output before
        // stream.ToArray runs; without it the returned bytes could be incomplete.
        using (Utf8JsonWriter writer = new(stream))
        {
            // Min and max are taken only over finite heights. For example, heights [1, NaN, 3]
            // give HeightData [1, 0, 3] with MinValue 1 and MaxValue 3. If no height is finite, or
            // the map is empty, both are 0.
            float[] finite = [.. map.Heights.Where(float.IsFinite)];
            writer.WriteStartObject();
            writer.WriteNumber("Columns", map.Columns);
            writer.WriteNumber("Rows", map.Rows);
            writer.WriteNumber("PixelSizeX", map.PixelSizeXmm);
            writer.WriteNumber("PixelSizeY", map.PixelSizeYmm);
            writer.WriteStartArray("HeightData");
            foreach (float height in map.Heights) writer.WriteNumberValue(float.IsFinite(height) ? height : 0f);
            writer.WriteEndArray();
            writer.WriteNumber("MinValue", finite.Length == 0 ? 0f : finite.Min());
            writer.WriteNumber("MaxValue", finite.Length == 0 ? 0f : finite.Max());
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Branch order matters: double, float and the date types must match before the general
    /// IFormattable case. String must come before IEnumerable, or text would be listed character by
    /// character. Sequences show at most eight items, each formatted recursively. For example, ten
    /// integers give "[0, 1, 2, 3, 4, 5, 6, 7, ...]". Counting enumerates the series a second time.
    /// </summary>
    internal static string Describe(object? value) => value switch
    {
        double number => number.ToString("G10", CultureInfo.InvariantCulture),
        float number => number.ToString("G7", CultureInfo.InvariantCulture),
        DateTime time => time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        DateTimeOffset time => time.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
        IFormattable other => other.ToString(null, CultureInfo.InvariantCulture),
        string text => text,
        System.Collections.IEnumerable series => "[" + string.Join(", ", series.Cast<object>().Take(8).Select(Describe))
            + (series.Cast<object>().Count() > 8 ? ", ..." : "") + "]",
        null => "",
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Each call builds its own context, so repeated imports through one adapter do not share
    /// warnings or measurements.
    /// </summary>
    private sealed class Adapter(PorterCandidate candidate, string fileName, Func<string, byte[]?> sibling, CancellationToken cancellationToken) : IImporter
    {
        public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
        {
            PorterImportContext context = new(cancellationToken);
            try
            {
                candidate.Importer.Import(new PorterFile(fileName, data, sibling), context);
            }
            catch (Exception ex)
            {
                // A porter exception becomes a completed task holding one failed result, keyed by
                // file name, with the porter title prefixed to the message. No measurements or
                // metrics are returned, and the context's warnings are not logged.
                return Task.FromResult(new ImportPayload
                {
                    Results = [new ImportResult { MeasurementIdentifier = fileName, Successful = false, Exception = ex, ErrorMessage = candidate.Porter.Title + ": " + ex.Message }],
                });
            }
            // Warnings are logged only after the porter finished without throwing.
            foreach (string warning in context.Warnings)
            {
                RLog.Warning("Porter {Porter} on {File}: {Warning}", candidate.Porter.Title, fileName, warning);
            }
            // This is the first 16 hex characters (64 bits) of the SHA-256 of the file bytes. It
            // is used only in identifiers for measurements without a source id, so re-importing
            // the same bytes reproduces the same identifiers.
            string fileHash = Convert.ToHexStringLower(SHA256.HashData(data))[..16];
            List<MeasurementComponentMetaTuple> tuples = [.. context.Measurements.Select(measurement => Tuple(measurement, fileHash))];
            return Task.FromResult(new ImportPayload
            {
                Results = [.. tuples.Select(tuple => new ImportResult { MeasurementIdentifier = tuple.Meta!.SourceIdentifier, Successful = true })],
                Measurements = tuples,
                Metrics = Metrics(context),
            });
        }

        private MeasurementComponentMetaTuple Tuple(PorterMeasurement measurement, string fileHash)
        {
            // The measurement's own source id is used when the porter supplies one; otherwise
            // the file hash and the measurement's index identify it.
            string porterId = candidate.Porter.Id;
            string? sourceId = measurement.SourceId;
            // An empty source id counts as missing. For example, porter "abc" with source id "42"
            // gives "porter:abc:42"; without one, hash "0123456789abcdef" and index 3 give
            // "porter:abc:0123456789abcdef:3".
            string identifier = !string.IsNullOrEmpty(sourceId)
                ? "porter:" + porterId + ":" + sourceId
                : $"porter:{porterId}:{fileHash}:{measurement.Index}";
            DateTimeOffset? timestamp = measurement.Timestamp;
            List<MeasurementComponent> components = [];
            foreach (PorterValue value in measurement.Values)
            {
                // A null value matches neither type pattern and is stored as a value component
                // with null content.
                switch (value.Value)
                {
                    case PorterFileValue file:
                        AddFile(value.MetricId, file.FileName, file.Data, file.MimeType);
                        break;
                    case PorterHeightmap map:
                        // The heightmap's JSON file is named after its metric id, matching the
                        // Binary type and heightmap legend that ToMetric gives heightmap metrics.
                        AddFile(value.MetricId, value.MetricId + ".json", PlotJson(map), "application/json");
                        break;
                    default:
                        AddValue(value.MetricId, value.Value);
                        break;
                }
            }
            // The porter id and source hash are always added. The version is added only when the
            // manifest has a non-empty one, although Metrics always declares all three.
            AddValue(PorterIdMetric, porterId);
            string? version = candidate.Porter.Manifest?.Version;
            if (!string.IsNullOrEmpty(version))
            {
                AddValue(PorterVersionMetric, version);
            }
            AddValue(PorterSourceHashMetric, candidate.Porter.SourceHash);
            // The meta and the outer component share one identifier and timestamp. ModuleName
            // records the porter's title rather than its id.
            return new MeasurementComponentMetaTuple
            {
                Meta = new MeasurementMeta
                {
                    SourceIdentifier = identifier,
                    SourceTimestamp = timestamp,
                    Name = measurement.Name,
                    Batch = measurement.Batch,
                    Comments = measurement.Comment,
                    ModuleName = candidate.Porter.Title,
                },
                Component = new MeasurementComponent
                {
                    Type = MeasurementTypes.SingleMeasurement,
                    SourceIdentifier = identifier,
                    SourceTimestamp = timestamp,
                    Components = components,
                },
            };

            // The local functions append to the shared components list and stamp every child with
            // the measurement's timestamp. The metric id serves as both SourceIdentifier and Name,
            // which is how a component is matched to its metric.
            void AddValue(string id, object? content)
            {
                components.Add(new MeasurementComponent
                {
                    Type = MeasurementTypes.Value,
                    SourceIdentifier = id,
                    Name = id,
                    SourceTimestamp = timestamp,
                    Data = new SingleMeasurementData { Value = content },
                });
            }

            void AddFile(string id, string name, byte[] content, string mimeType)
            {
                components.Add(new MeasurementComponent
                {
                    Type = MeasurementTypes.File,
                    SourceIdentifier = id,
                    Name = id,
                    SourceTimestamp = timestamp,
                    Data = new FileBinaryData
                    {
                        FileIdentifier = null,
                        Filename = name,
                        BinaryData = content,
                        MimeType = mimeType,
                    },
                });
            }
        }

        /// <summary>
        /// The porter's own metrics come first, converted through ToMetric, and the three hidden
        /// technical metrics are always appended after them.
        /// </summary>
        private List<Schema.Metric> Metrics(PorterImportContext context)
        {
            List<Schema.Metric> metrics = [.. context.Metrics.Select(PorterImport.ToMetric)];
            metrics.Add(Technical(PorterIdMetric, "Porter", "Porter"));
            metrics.Add(Technical(PorterVersionMetric, "Porter version", "Porter-Version"));
            metrics.Add(Technical(PorterSourceHashMetric, "Porter source hash", "Porter-Quell-Hash"));
            return metrics;
        }
    }
}
