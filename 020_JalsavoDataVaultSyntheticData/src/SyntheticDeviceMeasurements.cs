/*
 * Builds synthetic instrument readings and turns them into measurement component trees. Generate
 * draws each reading's metric values from a seeded Random through Values, adding batch offsets,
 * linear drift and random outliers. ToMeasurement then packs one reading into a composite tree
 * with its own seeded Random: a general-info composite, then one composite per metric component.
 * It may also attach a surface image and a roughness height grid. Both methods draw from the
 * static Metrics and Modules catalogues, so changing an entry changes every generated dataset.
 */
using System.Globalization;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Jalsavo.DataVault.SyntheticData;

/// <summary>Catalogue of instrument measurement fields and their generated representation.</summary>
public static class SyntheticDeviceMeasurements
{
    /// <summary>
    /// Values, MetricsFor and ToMeasurement read each entry's Id, Name, Component, MetricGroups,
    /// Mean, Spread, Min, Max and Decimals. Several entries can share a group, so asking for one
    /// group can yield several values.
    /// </summary>
    public static readonly IReadOnlyList<SyntheticMetric> Metrics =
    [
        new("Dbl0006", "glossValue", "gloss", ["Gloss", "FastGloss"], 88, 1.2, 0, 150, 1, "GU"),
        new("Dbl0007", "visualGlossValue", "gloss", ["VisualGloss"], 85, 1.5, 0, 100, 1),
        new("Dbl0008", "sharpnessValue", "sharpness", ["Sharpness"], 72, 2.5, 0, 100, 1),
        new("Dbl0041", "riq", "sharpness", ["Sharpness"], 78, 2, 0, 100, 1),
        new("Dbl0009", "logHazeValue", "haze", ["Haze"], 35, 3, 0, 1000, 1, "HU"),
        new("Dbl0013", "mcDoi", "haze", ["Haze"], 90, 1.5, 0, 100, 1),
        new("Dbl0040", "rspec", "haze", ["Haze"], 55, 3, 0, 100, 1),
        new("Dbl0010", "logHazeCValue", "haze", ["ContrastHaze"], 30, 3, 0, 1000, 1),
        new("Dbl0011", "hazeCValue", "haze", ["ContrastHaze"], 4, 0.5, 0, 100, 2),
        new("Dbl0012", "contrastHazeValue", "haze", ["ContrastHaze"], 10, 1.2, 0, 100, 2),
        new("Dbl0014", "visualContrastValue", "haze", ["VisualContrast"], 80, 2, 0, 100, 1),
        new("Dbl0015", "visualHazeIndoorsValue", "haze", ["VisualHaze"], 15, 2, 0, 100, 1),
        new("Dbl0016", "visualHazeOutsideValue", "haze", ["VisualHaze"], 12, 2, 0, 100, 1),
        new("Dbl0034", "wavinessValue", "waviness", ["Waviness"], 12, 1.5, 0, 100, 1),
        new("Dbl0035", "pciWaviness", "waviness", ["PciWaviness"], 7, 0.5, 0, 10, 2),
        new("Dbl0036", "tension", "waviness", ["Tension"], 14, 1, 0, 30, 1),
        new("Dbl0019", "cellAmplitude", "texture", ["Cell"], 2.5, 0.3, 0, 100, 2, "µm"),
        new("Dbl0021", "cellSize", "texture", ["Cell"], 0.8, 0.08, 0, 20, 3, "mm"),
        new("Dbl0027", "textureR", "texture", ["Roughness"], 1.2, 0.15, 0, 100, 3, "µm"),
        new("Dbl0031", "roughnessSa", "texture", ["Roughness"], 0.9, 0.1, 0, 100, 3, "µm"),
        new("Dbl0018", "sparkleGraininess", "sparkle", ["Sparkle"], 6, 0.5, 0, 30, 2),
        new("Dbl0017", "crossCutPercent", "crossCut", ["CrossCut"], 2, 1, 0, 100, 1, "%"),
        new("Dbl0037", "cieL", "surface", ["Surface"], 45, 1.5, 0, 100, 2),
        new("Dbl0038", "cieY", "surface", ["Surface"], 15, 1, 0, 100, 2)
    ];

    /// <summary>
    /// ToMeasurement picks a module only when the requested groups equal its group list exactly,
    /// ignoring case. Groups such as Bloom, Spot, MicroPeaks and ScratchRadial have no entry in
    /// Metrics, so they add no values.
    /// </summary>
    public static readonly IReadOnlyList<SyntheticModule> Modules =
    [
        new(Guid.Parse("81bbcb5a-206f-4d94-ab52-7c2911275860"), "surface-brilliance", "Surface Brilliance", [
            "Bloom", "Gloss", "Sharpness", "Haze", "ContrastHaze", "Waviness", "PciWaviness",
            "Tension", "VisualGloss", "VisualContrast", "VisualHaze", "Spot", "Surface"]),
        new(Guid.Parse("ae5dd839-20de-4348-88dc-b7fe7248772c"), "effect-finish", "Effect Finish", [
            "Gloss", "ContrastHaze", "Waviness", "Sparkle", "Surface"]),
        new(Guid.Parse("37ea67bd-9f2c-460b-bbc7-4fff34886c91"), "texture", "Texture", [
            "Gloss", "ContrastHaze", "Cell", "Roughness", "Surface", "MicroPeaks"]),
        new(Guid.Parse("ef5cb694-4423-4853-8950-21d0c25cfb33"), "cross-cut-adhesion", "Cross-Cut Adhesion", [
            "Gloss", "ContrastHaze", "CrossCut", "Surface"]),
        new(Guid.Parse("55e7a0e4-26fc-4637-aecb-7e78a0625d55"), "polishing-quality", "Polishing Quality", [
            "Gloss", "Haze", "ContrastHaze", "VisualHaze", "Sharpness", "ScratchRadial", "Surface"])
    ];

    /// <summary>
    /// Lists groups in the order they first appear in Metrics; Distinct here compares
    /// case-sensitively.
    /// </summary>
    public static IReadOnlyList<string> MetricGroups { get; } = Metrics.SelectMany(metric => metric.MetricGroups).Distinct().ToList();

    /// <summary>
    /// Returns matches in catalogue order, each metric once, even when several of its groups were
    /// requested; an empty request yields an empty list.
    /// </summary>
    public static IReadOnlyList<SyntheticMetric> MetricsFor(IEnumerable<string> metricGroups)
    {
        var wanted = metricGroups.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Metrics.Where(metric => metric.MetricGroups.Any(wanted.Contains)).ToList();
    }

    /// <summary>
    /// Both spreadFactor and shiftInSpreads are in units of each metric's Spread, so one shift
    /// moves every metric by the same number of spreads.
    /// </summary>
    public static Dictionary<string, double> Values(IEnumerable<string> metricGroups, Random random, double spreadFactor = 1, double shiftInSpreads = 0)
    {
        var values = new Dictionary<string, double>();
        foreach (var metric in MetricsFor(metricGroups))
        {
            // With Mean 88, Spread 1.2, a Gaussian draw of 0.5, spreadFactor 1 and shift 2, raw is
            // 88 + 2.5 * 1.2 = 91.
            var raw = metric.Mean + (SyntheticSurfaces.Gaussian(random) * spreadFactor + shiftInSpreads) * metric.Spread;
            // Clamping comes before rounding, so a result never leaves the metric's range.
            values[metric.Id] = Math.Round(Math.Clamp(raw, metric.Min, metric.Max), metric.Decimals);
        }
        return values;
    }

    public static List<SyntheticReading> Generate(SyntheticDeviceOptions options)
    {
        var deviations = options.Deviations ?? SyntheticDeviations.None;
        // The seed mixes in the joined group names, so listing the same groups in another order
        // gives a different sequence.
        var random = new Random(SyntheticDatasets.StableSeed(options.Seed, "device", string.Join(",", options.MetricGroups)));
        var batchOffsets = new Dictionary<int, double>();
        var readings = new List<SyntheticReading>();

        for (var index = 1; index <= options.Count; index++)
        {
            // With BatchSize 10, index 23 falls in batch number 2 and is labelled with suffix 3; a
            // BatchSize of zero or less puts every reading in batch 0.
            var batchNumber = deviations.BatchSize > 0 ? (index - 1) / deviations.BatchSize : 0;
            if (!batchOffsets.TryGetValue(batchNumber, out var offset))
            {
                // Batch 0 always gets no offset. Each later batch draws its offset once, on its
                // first reading, so all its readings share one shift.
                offset = batchNumber == 0 ? 0 : (SyntheticSurfaces.Uniform(random, -1, 1) * deviations.BatchShift);
                batchOffsets[batchNumber] = offset;
            }

            // The outlier test consumes a random number only when OutlierShare is positive; this
            // keeps the stream unchanged for runs without outliers.
            var outlier = deviations.OutlierShare > 0 && random.NextDouble() < deviations.OutlierShare;
            // Drift grows linearly: with DriftPerReading 0.1 the tenth reading is shifted by 0.9
            // spreads. An outlier adds OutlierSize with a coin-flip sign on top of that.
            var shift = offset + (deviations.DriftPerReading * (index - 1)) + (outlier ? (random.NextDouble() < 0.5 ? -1 : 1) * deviations.OutlierSize : 0);
            var batch = deviations.BatchSize > 0 ? $"{options.Batch} {batchNumber + 1}" : options.Batch;
            readings.Add(new(index, Values(options.MetricGroups, random, options.SpreadFactor, shift), outlier, batch));
        }
        return readings;
    }

    public static MeasurementComponentMetaTuple ToMeasurement(SyntheticReading reading, SyntheticDeviceOptions options, string name, DateTimeOffset timestamp)
    {
        // Seeding from Seed and the reading index makes each measurement reproducible on its own,
        // apart from Generate's stream. The draws below run in a fixed order (identifier,
        // roughness grid, image, then two more identifiers), and reordering them changes every
        // output.
        var random = new Random(SyntheticDatasets.StableSeed(options.Seed, "measurement", reading.Index.ToString(CultureInfo.InvariantCulture)));
        // Sixteen random bytes give a 32-character lowercase hex string.
        var sourceIdentifier = Hex(random, 16);
        var groups = options.MetricGroups.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var module = Modules.FirstOrDefault(candidate => candidate.MetricGroups.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(groups));

        var generalChildren = new List<MeasurementComponent>
        {
            Single("SourceIdentifier", "MStr0005", sourceIdentifier),
            Single("Name", "MStr0002", name),
            Single("Batch", "MStr0001", reading.Batch),
            Single("Index", "MInt0001", reading.Index),
            Single("instrumentSn", "Str0001", options.SerialNumber),
            Single("dateCreated", "DT0001", timestamp.UtcDateTime)
        };
        if (module is not null)
        {
            generalChildren.Add(Single("ModuleIdentifier", "MStr0006", module.Id.ToString()));
        }

        // Copies the values so that replacing Dbl0031 below leaves reading.Values untouched.
        var values = reading.Values.ToDictionary(pair => pair.Key, pair => pair.Value);
        HeightGrid? roughnessGrid = null;
        if (groups.Contains("Roughness"))
        {
            roughnessGrid = SyntheticSurfaces.OrangePeel("fine", options.ImageSize, random);
            // Replaces the Gaussian value with one computed from the generated grid, so the number
            // agrees with the 3D plot data attached later.
            values["Dbl0031"] = Math.Round(SyntheticMeasurements.ArithmeticMeanHeight(roughnessGrid), 3);
        }

        List<MeasurementComponent> children;
        if (groups.Contains("Surface") || groups.Contains("Sparkle"))
        {
            var kind = groups.Contains("Sparkle") ? "fine-sparkle" : "solid";
            // The image height is three quarters of the width, so an ImageSize of 400 gives a 400
            // by 300 image.
            var image = SyntheticImages.Sparkle(kind, options.ImageSize, options.ImageSize * 3 / 4, random);
            generalChildren.Add(SyntheticMeasurements.File("surfaceImage", "Img0008", "image/png", image));
        }
        children = [Composite("generalInfo", generalChildren)];
        // Components appear in the order their first metric appears in Metrics. Only metrics that
        // have a value are included.
        foreach (var group in Metrics.Where(metric => values.ContainsKey(metric.Id)).GroupBy(metric => metric.Component))
        {
            var groupChildren = group.Select(metric => Single(metric.Name, metric.Id, values[metric.Id])).ToList();
            if (group.Key == "texture" && roughnessGrid is not null)
            {
                // Only the texture component carries the plot, and only when Roughness was
                // requested.
                groupChildren.Add(SyntheticMeasurements.File("texture3DPlotData", "Pd3D0001", "application/octet-stream", SyntheticMeasurements.PlotJson(roughnessGrid)));
            }
            children.Add(Composite(group.Key, groupChildren));
        }

        // The same identifier is stored as both Meta.MeasurementIdentifier and the root
        // component's Identifier, while Meta.Identifier gets a separate random value.
        var measurementIdentifier = Hex(random, 12);
        return new()
        {
            Meta = new()
            {
                MeasurementIdentifier = measurementIdentifier,
                ModuleIdentifier = module?.Id.ToString(),
                Timestamp = timestamp, SourceTimestamp = timestamp, Index = reading.Index,
                Name = name, Batch = reading.Batch, Identifier = Hex(random, 12), SourceIdentifier = sourceIdentifier
            },
            Component = new()
            {
                Type = MeasurementTypes.Composite, Identifier = measurementIdentifier, SourceIdentifier = sourceIdentifier, Timestamp = timestamp,
                Components = children
            }
        };
    }

    /// <summary>
    /// Stores the catalogue code as SourceIdentifier and the value boxed as object, so ints,
    /// strings, doubles and dates all fit.
    /// </summary>
    internal static MeasurementComponent Single(string name, string metricId, object value) => new()
    {
        Type = MeasurementTypes.Single, Name = name, SourceIdentifier = metricId,
        Data = new SingleMeasurementData { Value = value }
    };

    internal static MeasurementComponent Composite(string name, List<MeasurementComponent> children) => new()
    {
        Type = MeasurementTypes.Composite, Name = name, Components = children
    };

    /// <summary>
    /// Output length is twice the byte count, because each byte becomes two hex digits.
    /// </summary>
    internal static string Hex(Random random, int bytes)
    {
        var data = new byte[bytes];
        random.NextBytes(data);
        return Convert.ToHexStringLower(data);
    }
}
