/*
 * Turns a SyntheticRequest into measurement tables in the repository, files in a folder, or both.
 * Generate validates the request and then hands it to GenerateDataset (images per class) or
 * GenerateDevice (a run of device readings). Both paths build named .rae samples. ImportTable
 * writes those samples to a temporary .raa through WriteRaa, imports it through the measurement
 * service, and then attaches category defaults to the new bundle. Preview renders a sample without
 * writing anything, and Truth gives a device run's ground truth as CSV.
 */
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.SyntheticData;

namespace Zalralix.Services.SyntheticData;

/// <summary>
/// Makes the catalogue's two kinds of synthetic data - learning images and
/// device readings - into repository measurements, which then learn, classify
/// and chart exactly like ones that came from a sample or a device.
/// </summary>
/// <remarks>
/// Tables are imported from a temporary .raa archive. Files are the same
/// catalogue generators writing to disk.
/// </remarks>
public sealed class SyntheticDataService
{
    private IMeasurementService measurements;
    private ICategoryService categories;
    private ILicenceManagerService licences;

    /// <summary>What an injected device outlier's comment says.</summary>
    public const string OutlierComment = "synthetic outlier";

    public SyntheticDataService(IMeasurementService measurements, ICategoryService categories, ILicenceManagerService licences)
    {
        this.measurements = measurements;
        this.categories = categories;
        this.licences = licences;
    }

    /// <summary>The classes the generator can write, for the page's pickers.</summary>
    public static IReadOnlyList<SyntheticDataset> Datasets => SyntheticDatasets.All;

    /// <summary>Whether generation is currently available.</summary>
    public Task<bool> IsLicensed() => SyntheticDataLicensing.IsAvailable(licences);

    /// <summary>The catalogue entry with this name (case-insensitively).</summary>
    /// <exception cref="ArgumentException">No such dataset.</exception>
    public static SyntheticDataset DatasetOf(string name)
    {
        // Matching ignores case, and if several entries match, the first in catalogue order wins.
        var dataset = SyntheticDatasets.All.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
        // A null match becomes an ArgumentException whose message lists every catalogue name.
        return dataset ?? throw new ArgumentException($"There is no synthetic dataset '{name}'. Known: {string.Join(", ", SyntheticDatasets.All.Select(dataset => dataset.Name))}.");
    }

    /// <summary>
    /// One rendering per class, nothing written, so the page can show what the
    /// choices look like before anything is committed to disk.
    /// </summary>
    public Task<IReadOnlyList<SyntheticPreview>> Preview(SyntheticRequest request, int deviceReadings = 12)
        => Task.Run<IReadOnlyList<SyntheticPreview>>(() =>
        {
            // The device preview generates at most deviceReadings readings, so a Count of 500 with
            // the default gives 12 and a Count of 5 gives 5. Only Count is changed in the copy
            // made with "with".
            if (request.Kind == SyntheticKind.Device)
            {
                var readings = SyntheticDeviceMeasurements.Generate(request.Device with { Count = Math.Min(request.Device.Count, deviceReadings) });
                return readings.Select(reading => new SyntheticPreview($"#{reading.Index}", null, reading.Values, reading.Outlier, reading.Batch)).ToList();
            }
            var dataset = DatasetOf(request.Dataset);
            return dataset.Classes.Select(label =>
            {
                // Each class gets its own Random, seeded from the request seed, the dataset name,
                // the label and a "preview" tag.
                var random = new Random(SyntheticDatasets.StableSeed(request.Generation.Seed, dataset.Name, label, "preview"));
                // With a heightmap, the preview shows the model input built from it and a single
                // Dbl0031 value, the mean height rounded to 3 places. Without one, it shows the
                // JPEG and no values.
                var (jpeg, heightmap) = dataset.Generate(label, request.Generation.Size, random);
                return new SyntheticPreview(
                    label,
                    heightmap is null ? jpeg : SyntheticImages.HeightmapModelInput(heightmap),
                    heightmap is null ? new Dictionary<string, double>() : new Dictionary<string, double> { ["Dbl0031"] = Math.Round(SyntheticMeasurements.ArithmeticMeanHeight(heightmap), 3) });
            }).ToList();
        });

    /// <summary>The most samples per class that fit in memory at this image size.</summary>
    public static int MaxSamples(int size) => Math.Clamp(200_000_000 / Math.Max(1, size * size), 1, 2000);

    /// <summary>Writes the requested data as tables, into a folder, or both.</summary>
    public async Task<SyntheticResult> Generate(SyntheticRequest request, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // The memory cap applies only to datasets and checks the larger of Count and HoldoutCount.
        // At 512 px, 200,000,000 / 262,144 gives 762, so a request for 800 is refused. At 100 px
        // the result is 20,000, which is clamped to 2000.
        if (request.Kind == SyntheticKind.Dataset && Math.Max(request.Generation.Count, request.Generation.HoldoutCount) > MaxSamples(request.Generation.Size))
            throw new UserMessageException("At {0} px, at most {1} samples per class fit in memory.", request.Generation.Size, MaxSamples(request.Generation.Size));
        // The licence is checked only after the size check passes.
        if (!await IsLicensed())
            throw new UserMessageException("The synthetic data generator needs the \"Zalralix Synthetic Data\" licence.");
        // At least one output is required: tables, a non-blank folder, or both.
        if (!request.AsTables && string.IsNullOrWhiteSpace(request.Folder))
            throw new UserMessageException("Choose tables, a folder or both as the output.");
        return request.Kind == SyntheticKind.Device
            ? await GenerateDevice(request, progress, cancellationToken)
            : await GenerateDataset(request, progress, cancellationToken);
    }

    private async Task<SyntheticResult> GenerateDataset(SyntheticRequest request, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var dataset = DatasetOf(request.Dataset);
        var tables = new List<SyntheticTable>();
        var count = 0;
        if (request.AsTables)
        {
            // An existing classification-label category with exactly the dataset's name is reused.
            // Otherwise one is created.
            var labelCategory = (await categories.GetCategories()).FirstOrDefault(category => category.Kind == CategoryKind.ClassificationLabel && category.Name == dataset.Name)
                                ?? await categories.CreateCategory(dataset.Name, "tag", "#7c3aed", CategoryKind.ClassificationLabel, false);
            // Single throws unless exactly one "ai_dataset" instance has the system key "test".
            var testSplit = (await categories.GetInstances("ai_dataset")).Single(instance => instance.SystemKey == "test");
            // The holdout is generated once for all classes before the loop, while training
            // samples are generated per label inside it.
            var holdout = await SyntheticDatasets.Generate(dataset, request.Generation, true);
            foreach (var label in dataset.Classes)
            {
                // Cancellation is checked once per class, and tables imported for earlier classes
                // stay in the repository.
                cancellationToken.ThrowIfCancellationRequested();
                var instance = await categories.GetOrCreateInstanceByName(labelCategory.Identifier, label);
                var training = await SyntheticDatasets.Generate(dataset, request.Generation, false, label);
                tables.Add(await ImportTable($"{request.Name} {dataset.Name}-{label}", training.Select(sample => (sample.Name, sample.Rae)), cancellationToken, new StoredCategoryDefault { CategoryId = labelCategory.Identifier, InstanceId = instance.Identifier }));
                progress?.Report($"{dataset.Name}/{label}: {training.Count}");
                var test = holdout.Where(sample => sample.Label == label).ToList();
                // A class with no holdout samples gets no test table. A test table carries both
                // the label default and the test-split default.
                if (test.Count > 0)
                    tables.Add(await ImportTable($"{request.Name} {dataset.Name}-{label}-test", test.Select(sample => (sample.Name, sample.Rae)), cancellationToken,
                        new StoredCategoryDefault { CategoryId = labelCategory.Identifier, InstanceId = instance.Identifier },
                        new StoredCategoryDefault { CategoryId = "ai_dataset", InstanceId = testSplit.Identifier }));
                count += training.Count + test.Count;
            }
        }
        if (!string.IsNullOrWhiteSpace(request.Folder))
        {
            await SyntheticDatasets.WriteAll(request.Folder, request.Generation, [dataset], progress, cancellationToken);
            // When tables were also written, taking the maximum avoids counting samples twice. For
            // 3 classes with Count 100 and HoldoutCount 20, the folder figure is 3 × 120 = 360.
            count = Math.Max(count, dataset.Classes.Length * (request.Generation.Count + request.Generation.HoldoutCount));
        }
        return new SyntheticResult(tables, request.Folder, count);
    }

    private async Task<SyntheticResult> GenerateDevice(SyntheticRequest request, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var readings = SyntheticDeviceMeasurements.Generate(request.Device);
        // The start is set back one minute per reading, and each reading is stamped start plus its
        // Index in minutes, so the run ends around the present.
        var start = DateTimeOffset.Now.AddMinutes(-readings.Count);
        var measurements = new List<(string Name, byte[] Rae)>();
        foreach (var reading in readings)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = $"{request.Name} {reading.Index:0000}";
            var measurement = SyntheticDeviceMeasurements.ToMeasurement(reading, request.Device, name, start.AddMinutes(reading.Index));
            // Outlier readings are marked in their metadata comment, so they can be recognised in
            // the imported data.
            if (reading.Outlier)
                measurement.Meta.Comments = OutlierComment;
            measurements.Add((name, await SyntheticMeasurements.ToRae(measurement)));
            if (reading.Index % 25 == 0)
                progress?.Report($"{reading.Index} / {readings.Count}");
        }
        var tables = new List<SyntheticTable>();
        if (request.AsTables)
            tables.Add(await ImportTable(request.Name, measurements, cancellationToken));
        if (!string.IsNullOrWhiteSpace(request.Folder))
        {
            // Folder output is one .raa named after the sanitised request name, plus a truth.csv
            // with a fixed name that replaces any earlier one in that folder.
            Directory.CreateDirectory(request.Folder);
            await WriteRaa(Path.Combine(request.Folder, Safe(request.Name) + ".raa"), measurements, cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(request.Folder, "truth.csv"), Truth(readings, request.Device), cancellationToken);
        }
        progress?.Report($"{readings.Count} / {readings.Count}");
        return new SyntheticResult(tables, request.Folder, readings.Count);
    }

    /// <summary>The batch, outlier flag and metric values of each reading as CSV, so "did the analysis notice" is checkable.</summary>
    public static string Truth(IReadOnlyList<SyntheticReading> readings, SyntheticDeviceOptions options)
    {
        // Columns follow the order MetricsFor returns. A reading without a value for a metric
        // leaves that field empty.
        var metrics = SyntheticDeviceMeasurements.MetricsFor(options.MetricGroups);
        var builder = new System.Text.StringBuilder("index,batch,outlier");
        foreach (var metric in metrics) builder.Append(',').Append(metric.Id);
        builder.Append('\n');
        foreach (var reading in readings)
        {
            // The index and values use invariant culture, and values use the "R" round-trip format
            // so they can be compared exactly. The outlier flag is written as 1 or 0.
            builder.Append(reading.Index.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append(reading.Batch).Append(',').Append(reading.Outlier ? "1" : "0");
            foreach (var metric in metrics)
                builder.Append(',').Append(reading.Values.TryGetValue(metric.Id, out var value) ? value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "");
            builder.Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>Imports the samples as one measurement table, with the defaults applied after the import.</summary>
    private async Task<SyntheticTable> ImportTable(string name, IEnumerable<(string Name, byte[] Rae)> samples, CancellationToken cancellationToken, params StoredCategoryDefault[] defaults)
    {
        // The samples are materialised once because they are both written and counted.
        var sampleList = samples.ToList();
        // A GUID in the name keeps concurrent imports from sharing a temporary file.
        var path = Path.Combine(Path.GetTempPath(), $"zalralix-synthetic-{Guid.NewGuid():N}.raa");
        try
        {
            await WriteRaa(path, sampleList, cancellationToken);
            string? bundleId;
            await using (var stream = File.OpenRead(path))
                bundleId = await measurements.ImportRaa(name, stream, cancellationToken, _ => { });
            // A null bundle id means the import produced no table, and this is raised as an
            // InvalidOperationException.
            if (bundleId is null)
                throw new InvalidOperationException($"The table \"{name}\" could not be created.");
            // Defaults are applied only when some were given and the bundle can be read back. They
            // replace the bundle's existing CategoryDefaults list.
            if (defaults.Length > 0 && await measurements.GetMeasurementBundle(bundleId) is { } bundle)
            {
                bundle.CategoryDefaults = defaults.ToList();
                await measurements.UpdateMeasurementBundle(bundle);
            }
            return new SyntheticTable(bundleId, name, sampleList.Count);
        }
        finally
        {
            // The temporary archive is deleted whether the import succeeds or throws.
            File.Delete(path);
        }
    }

    /// <summary>
    /// Writes the samples as one .raa archive with the same catalogue archive
    /// writer as device measurements.
    /// </summary>
    private static async Task WriteRaa(string path, IEnumerable<(string Name, byte[] Rae)> samples, CancellationToken cancellationToken)
    {
        // Every write uses the same fixed working folder under the temp path.
        var working = Path.Combine(Path.GetTempPath(), "zalralix-synthetic-recovery");
        await using var writer = await RaaArchiveWriter.Create(path, working, cancellationToken);
        foreach (var (name, rae) in samples)
            await writer.AddMeasurement($"{Safe(name)}.rae", rae, cancellationToken);
        // Commit runs after all entries have been added. The writer is disposed by await using
        // after that.
        await writer.Commit();
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes '-', so "a/b" becomes "a-b".
    /// </summary>
    private static string Safe(string name) => string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character));
}
