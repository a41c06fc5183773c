using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Gloss;

/// <summary>
/// Resolves a prediction source (plot measurement) on a CompactMeasurement into a
/// raster the heightmap viewer can render.
/// </summary>
public static class HeightmapPredictionSource
{
    // Known heightmap sources and their display names.
    public static readonly (string MetricId, string DisplayName)[] KnownSources =
    [
        ("Pd3D0001", "Texture (Heightmap)"),
        ("Pd3D0002", "Gloss (Heightmap)"),
    ];

    /// <summary>
    /// True when the measurement carries any Data entry or FileCollection for
    /// <paramref name="sourceId"/>. This checks presence only.
    /// </summary>
    public static bool CarriesPlotData(CompactMeasurement measurement, string sourceId)
        => measurement.Data.Any(entry => entry.MetricId == sourceId && entry.Value is not null) ||
           measurement.Files.Any(collection => collection.SourceId == sourceId && collection.Files.Count > 0);

    /// <summary>
    /// Cache key for rendered heightmap images: unique per measurement AND source.
    /// </summary>
    public static string ImageKey(CompactMeasurement measurement, string sourceId)
        => $"hm::{measurement.Identifier}::{sourceId}";

    /// <summary>
    /// Resolves <paramref name="sourceId"/> on the measurement and renders its
    /// heightmap to a PNG. Returns null when the source carries no resolvable
    /// plot data, so the caller can simply skip it.
    /// </summary>
    public static async Task<byte[]?> RenderPng(
        CompactMeasurement measurement,
        string sourceId,
        Func<string, Task<byte[]?>> loadFile,
        CancellationToken cancellationToken = default)
    {
        // Both a false flag and a null plot mean nothing to render, and the caller skips the
        // source.
        var (hasPlot, plot) = await GlossCompactMeasurementParser.TryResolvePlot3D(
            measurement, sourceId, loadFile, cancellationToken);
        if (!hasPlot || plot is null)
            return null;

        // BuildNormalizedDisplayFloats can return null for a plot it cannot normalise; that case
        // is also treated as no image.
        var normalized = GlossImagePipeline.BuildNormalizedDisplayFloats(plot);
        if (normalized is null)
            return null;

        // The raster is written as 8-bit greyscale, so the PNG carries no palette colours; its
        // size is Columns x Rows of the plot.
        using var image = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.L8>(
            GlossImagePipeline.ToL8Bytes(normalized), plot.Columns, plot.Rows);
        // The encoded bytes are copied out with ToArray before the stream and image are disposed.
        using var stream = new System.IO.MemoryStream();
        image.Save(stream, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
        return stream.ToArray();
    }
}
