/*
 * Builds labelled synthetic measurement datasets and writes them to disk. Each dataset pairs its
 * class labels with a generator that returns surface image bytes and, for heightmap datasets, the
 * height grid behind them. Generate turns each generated surface into RAE measurement bytes, a
 * model-input image and an optional Sa value. For the holdout split it then shuffles the samples
 * and rebuilds each measurement under an anonymous name, reading the grid back out of the first
 * RAE. WriteAll runs this per dataset and writes archives, PNG folders and CSV files, with every
 * Random seeded through StableSeed so equal options give equal output.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter.Business;

namespace Jalsavo.DataVault.SyntheticData;

public static class SyntheticDatasets
{
    /// <summary>
    /// Heightmap datasets pass the generated grid through WithHillShade, so the surface image is a
    /// hill-shaded render and the grid is kept as the texture.
    /// </summary>
    public static readonly SyntheticDataset OrangePeel = new("orange-peel", SyntheticSource.Heightmap, SyntheticSurfaces.OrangePeelClasses,
        (string label, int size, Random random) => WithHillShade(SyntheticSurfaces.OrangePeel(label, size, random)));

    public static readonly SyntheticDataset Defects = new("defects", SyntheticSource.Heightmap, SyntheticSurfaces.DefectClasses,
        (string label, int size, Random random) => WithHillShade(SyntheticSurfaces.Defect(label, size, random)));

    public static readonly SyntheticDataset Amplitude = new("amplitude", SyntheticSource.Heightmap, SyntheticSurfaces.AmplitudeClasses,
        (string label, int size, Random random) => WithHillShade(SyntheticSurfaces.AmplitudeOnly(label, size, random)));

    public static readonly SyntheticDataset Sparkle = new("sparkle", SyntheticSource.Image, SyntheticImages.SparkleClasses,
        (string label, int size, Random random) =>
        {
            // The first size argument is size * 4 / 3 with integer division, so a size of 300
            // gives 400 and a size of 100 gives 133.
            byte[] jpeg = SyntheticImages.Sparkle(label, size * 4 / 3, size, random);
            // Image datasets return no grid, so their samples have no texture, their ModelInput is
            // the JPEG itself and their Sa is null.
            return (jpeg, (HeightGrid?)null);
        });

    public static readonly SyntheticDataset Roughness = new("roughness", SyntheticSource.Heightmap, SyntheticSurfaces.RoughnessClasses,
        (string label, int size, Random random) => WithHillShade(SyntheticSurfaces.StructureAndRoughness(label, size, random)));

    public static readonly SyntheticDataset[] All = [OrangePeel, Defects, Amplitude, Sparkle, Roughness];

    /// <summary>
    /// Sa is null whenever the generator returned no height grid.
    /// </summary>
    public sealed record Sample(string Name, string Label, byte[] Rae, byte[] SurfaceImage, byte[] ModelInput, double? Sa = null);

    public static async Task<List<Sample>> Generate(SyntheticDataset dataset, GenerationOptions options, bool holdout, string? onlyLabel = null)
    {
        var samples = new List<Sample>();
        // Passing onlyLabel restricts generation to one class, and WriteAll relies on this to
        // produce training data one label at a time.
        string[] labels = onlyLabel is null ? dataset.Classes : [onlyLabel];
        // The index keeps counting across labels, so measurements are numbered 1 to N over the
        // whole call rather than per label.
        int measurementIndex = 0;
        foreach (string label in labels)
        {
            // Each label and split gets its own seeded Random, so a label's samples do not depend
            // on other labels. The generator and Build draw from this same instance in turn, so
            // reordering those calls changes every later sample.
            var random = new Random(StableSeed(options.Seed, dataset.Name, label, holdout ? "holdout" : "train"));
            int count = holdout ? options.HoldoutCount : options.Count;
            for (int index = 1; index <= count; index++)
            {
                (byte[] surfaceImage, HeightGrid? texture) = dataset.Generate(label, options.Size, random);
                // Holdout samples start unnamed because the loop below gives them their final
                // names.
                string name = holdout ? string.Empty : $"{label}-{index:0000}";
                byte[] rae = await Build(dataset, name, ++measurementIndex, surfaceImage, texture, random, !options.WithoutSa);
                samples.Add(new Sample(
                    name,
                    label,
                    rae,
                    surfaceImage,
                    ModelInput(surfaceImage, texture),
                    texture is null ? null : SyntheticMeasurements.ArithmeticMeanHeight(texture)));
            }
        }

        if (!holdout) return samples;

        // The shuffle has its own seed, so the mixed order is repeatable. Sorting by random keys
        // interleaves the classes.
        var shuffle = new Random(StableSeed(options.Seed, dataset.Name, "shuffle"));
        List<Sample> hidden = samples.OrderBy(_ => shuffle.Next()).ToList();
        var holdoutSamples = new List<Sample>();
        for (int index = 0; index < hidden.Count; index++)
        {
            Sample source = hidden[index];
            string name = $"{dataset.Name}-unknown-{index + 1:0000}";
            var random = new Random(StableSeed(options.Seed, dataset.Name, name));

            // Sample does not carry the grid, so it is recovered from the RAE built in the first
            // pass. The result is null for image datasets.
            HeightGrid? texture = await ReadTexture(source.Rae);

            MeasurementComponentMetaTuple meta = SyntheticMeasurements.Create(
                name, $"{dataset.Name} holdout", index + 1, source.SurfaceImage, texture, random, !options.WithoutSa);

            byte[] rae = await SyntheticMeasurements.ToRae(meta);
            // The with-expression keeps the Label, SurfaceImage, ModelInput and Sa values from the
            // first pass and replaces only the name and measurement bytes.
            holdoutSamples.Add(source with { Name = name, Rae = rae });
        }
        return holdoutSamples;
    }

    public static async Task WriteAll(
        string outputDirectory,
        GenerationOptions options,
        IEnumerable<SyntheticDataset> datasets,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        foreach (SyntheticDataset dataset in datasets)
        {
            string root = Path.Combine(outputDirectory, dataset.Name);
            // The sa_um column is left empty for samples without Sa.
            var features = new List<string> { "split,name,label,sa_um" };
            foreach (string label in dataset.Classes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Because seeds are per label, generating one label here gives the same samples as
                // a full Generate call over all classes.
                List<Sample> samples = await Generate(dataset, options, false, label);
                features.AddRange(samples.Select(sample => FeatureLine("train", sample)));
                await WriteRaa(Path.Combine(root, "train", $"{dataset.Name}-{label}.raa"), samples);
                WritePngs(Path.Combine(root, "png", "train", label), samples);
                progress?.Report($"{dataset.Name}/{label}: {samples.Count} training samples");
            }

            List<Sample> holdout = await Generate(dataset, options, true);
            features.AddRange(holdout.Select(sample => FeatureLine("holdout", sample)));
            await File.WriteAllLinesAsync(Path.Combine(root, "features.csv"), features);
            await WriteRaa(Path.Combine(root, "holdout", $"{dataset.Name}-holdout.raa"), holdout);
            await File.WriteAllLinesAsync(Path.Combine(root, "holdout", "truth.csv"),
                new[] { "name,label" }.Concat(holdout.Select(sample => $"{sample.Name},{sample.Label}")));
            // Holdout PNGs are sorted into folders by their true label, even though their file
            // names hide that label.
            foreach (IGrouping<string, Sample> @class in holdout.GroupBy(sample => sample.Label))
                WritePngs(Path.Combine(root, "png", "holdout", @class.Key), @class);
            progress?.Report($"{dataset.Name}/holdout: {holdout.Count} samples");
        }
    }

    public static async Task WriteRaa(string path, IEnumerable<Sample> samples)
    {
        string buildInfoDirectory = Path.Combine(Path.GetTempPath(), "synthetic-test-data-recovery");
        await using var writer = await RaaArchiveWriter.Create(
            path, buildInfoDirectory, CancellationToken.None);
        foreach (Sample sample in samples)
            await writer.AddMeasurement(sample.Name + ".rae", sample.Rae, CancellationToken.None);
        // Commit runs only after every measurement has been added.
        await writer.Commit();
    }

    private static void WritePngs(string directory, IEnumerable<Sample> samples)
    {
        Directory.CreateDirectory(directory);
        foreach (Sample sample in samples)
            File.WriteAllBytes(Path.Combine(directory, sample.Name + ".png"), sample.ModelInput);
    }

    private static async Task<byte[]> Build(
        SyntheticDataset dataset,
        string name,
        int index,
        byte[] surfaceImage,
        HeightGrid? texture,
        Random random,
        bool withSa)
    {
        return await SyntheticMeasurements.ToRae(SyntheticMeasurements.Create(name, dataset.Name, index,
            surfaceImage, texture, random, withSa));
    }

    private static async Task<HeightGrid?> ReadTexture(byte[] rae)
    {
        ImportPayload result = await new RaeFileImporter().ImportMeasurementsFromByteArray(rae);
        // Single throws unless the archive holds exactly one measurement.
        List<MeasurementComponent>? components = result.Measurements.Single().Component.Components;
        FileBinaryData? data = components?
            .FirstOrDefault(component => component.Name == "texture")?
            .Components?
            .FirstOrDefault(component => component.Name == "texture3DPlotData")?
            .Data as FileBinaryData;
        // A missing texture component, texture3DPlotData child or binary payload yields null
        // instead of an exception.
        if (data is null) return null;

        using JsonDocument json = JsonDocument.Parse(data.BinaryData);
        JsonElement root = json.RootElement;
        return new HeightGrid(
            root.GetProperty("Columns").GetInt32(),
            root.GetProperty("Rows").GetInt32(),
            root.GetProperty("HeightData").EnumerateArray().Select(value => value.GetSingle()).ToArray(),
            root.GetProperty("PixelSizeX").GetDouble());
    }

    private static string FeatureLine(string split, Sample sample) =>
        $"{split},{sample.Name},{sample.Label}," + (sample.Sa?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty);

    private static byte[] ModelInput(byte[] surfaceImage, HeightGrid? texture) =>
        texture is null ? surfaceImage : SyntheticImages.HeightmapModelInput(texture);

    private static (byte[] surfaceImage, HeightGrid?) WithHillShade(HeightGrid grid) =>
        (SyntheticImages.HillShade(grid), grid);

    /// <summary>
    /// This is FNV-1a over the UTF-8 bytes of the parts joined with "|", with the seed XORed into
    /// the offset basis. Unlike string.GetHashCode, it gives the same value in every process. For
    /// example, the parts ("defects", "shuffle") are hashed as the bytes of "defects|shuffle".
    /// </summary>
    public static int StableSeed(int seed, params string[] parts)
    {
        unchecked
        {
            uint hash = 2166136261 ^ (uint)seed;
            foreach (byte value in Encoding.UTF8.GetBytes(string.Join("|", parts)))
                hash = (hash ^ value) * 16777619;
            // Masking with int.MaxValue clears the sign bit, so the seed is never negative.
            return (int)hash & int.MaxValue;
        }
    }
}
