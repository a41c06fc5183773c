/*
 * Wraps a CompactMeasurement so analysis extensions can read scalar values, check whether a metric
 * has data, and load spectra or heightmaps. Scalar reads go straight to the measurement.
 * Heightmaps are resolved through GlossCompactMeasurementParser with the injected file loader.
 * Spectra are read from SpectrumData and checked before use.
 */
using Zalralix.Analysis;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.NativeCore.Services.Analysis;

public sealed class CompactExtensionMeasurement : IExtensionMeasurement
{
    private readonly CompactMeasurement measurement;
    private readonly Func<string, Task<byte[]>> loadFile;

    public CompactExtensionMeasurement(CompactMeasurement measurement, Func<string, Task<byte[]>> loadFile)
    {
        this.measurement = measurement;
        this.loadFile = loadFile;
    }

    public string Id => measurement.Identifier ?? "";

    public object? GetValue(string metricId)
    {
        return measurement.GetDataFor(metricId);
    }

    public bool HasData(string metricId)
    {
        return HasData(measurement, metricId);
    }

    /// <summary>
    /// A metric counts as present if a data entry with that id has a non-null value, or if a file
    /// collection with that source id holds at least one file.
    /// </summary>
    public static bool HasData(CompactMeasurement measurement, string metricId)
    {
        return measurement.Data.Any(entry => entry.MetricId == metricId && entry.Value != null)
            || measurement.Files.Any(collection => collection.SourceId == metricId && collection.Files.Count > 0);
    }

    /// <summary>
    /// Only Spectrum and Heightmap are supported, and any other T throws; the spectrum path runs
    /// synchronously.
    /// </summary>
    public async Task<T?> Load<T>(string metricId, CancellationToken cancellationToken = default) where T : class
    {
        if (typeof(T) == typeof(Spectrum))
            return LoadSpectrum(metricId) as T;

        if (typeof(T) != typeof(Heightmap))
            throw new NotSupportedException($"Zalralix cannot load {typeof(T).Name} for an analysis extension.");

        var (found, data) = await GlossCompactMeasurementParser.TryResolvePlot3D(measurement, metricId, loadFile, cancellationToken);
        if (!found || data == null)
            return null;

        return new Heightmap(data.Columns, data.Rows, data.HeightData, data.PixelSizeX, data.PixelSizeY) as T;
    }

    private Spectrum? LoadSpectrum(string metricId)
    {
        var points = SpectrumData.ReadSource(measurement, metricId)?
            .Where(point => double.IsFinite(point.X))
            .OrderBy(point => point.X)
            .ToList();
        // A spectrum needs at least two finite points, so zero or one point gives null.
        if (points == null || points.Count <= 1)
            return null;

        // Sorting places equal X values next to each other, so this rejects duplicates: X = 1, 2,
        // 2 returns null.
        for (var i = 1; i < points.Count; i++)
        {
            if (points[i].X <= points[i - 1].X)
                return null;
        }

        // Each Y is divided by 100, so 45 becomes 0.45.
        return new Spectrum(
            points.Select(point => point.X).ToArray(),
            points.Select(point => point.Y / 100d).ToArray());
    }
}
