using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Zalralix.Services;

/// <summary>
/// Composite sampling view: the measurement's sampling images stitched side by side onto one
/// strip, each image scaled to a common 512 px height. The synthetic image id <c>composite::a+b</c>
/// names the drawn order. <see cref="RenderPng(string, Func{string, Task{byte[]}}, CancellationToken)"/>
/// turns every part into one PNG; <see cref="ImageKey"/> is the cache key of a composite view.
/// </summary>
public static class CompositeImageSource
{
    /// <summary>Marks a composite id: <c>composite::&lt;part-id&gt;+&lt;part-id&gt;</c>.</summary>
    public const string Prefix = "composite::";

    /// <summary>Separates the parts in the id.</summary>
    private const char Separator = '+';

    /// <summary>Common height every part is scaled to, in pixel.</summary>
    private const int PartHeight = 512;

    /// <summary>True for a composite sampling id.</summary>
    public static bool IsComposite(string sourceId) => sourceId.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// The sampling id for a part set in drawn order: a lone part keeps its plain id, two or
    /// more become one composite id.
    /// </summary>
    public static string MakeId(IReadOnlyList<string> partIds) => partIds.Count switch
    {
        0 => "",
        1 => partIds[0],
        _ => Prefix + string.Join(Separator, partIds),
    };

    /// <summary>The part ids of a composite id in drawn order; a plain id names its one part.</summary>
    public static string[] Parts(string sourceId)
        => IsComposite(sourceId)
            ? sourceId[Prefix.Length..].Split(Separator, StringSplitOptions.RemoveEmptyEntries)
            : [sourceId];

    /// <summary>
    /// True while the measurement carries every part of the composite id, either as an image or as
    /// heightmap plot data.
    /// </summary>
    public static bool CarriesAllParts(CompactMeasurement measurement, string sourceId)
    {
        // An empty part list counts as not carried, so an id with no parts is never reported as
        // available.
        string[] parts = Parts(sourceId);
        return parts.Length > 0 && parts.All(part =>
            PredictionMetrics.FindImage(measurement, part) is not null ||
            HeightmapPredictionSource.CarriesPlotData(measurement, part));
    }

    /// <summary>
    /// Cache key for a composite view — per measurement and part set:
    /// <c>comp::&lt;measurement&gt;::&lt;part-ids&gt;</c>.
    /// </summary>
    public static string ImageKey(CompactMeasurement measurement, string sourceId)
        => "comp::" + measurement.Identifier + "::" + string.Join(Separator, Parts(sourceId));

    /// <summary>
    /// Renders a composite sampling id to PNG. <paramref name="loadFile"/> loads a file of the
    /// measurement; each part is a port file of the measurement, or — for a measurement without
    /// that image — a plot chart of the part the heightmap module carries. Null when any part yields
    /// no image.
    /// </summary>
    public static Task<byte[]?> RenderPng(
        CompactMeasurement measurement,
        string sourceId,
        Func<string, Task<byte[]?>> loadFile,
        CancellationToken cancellationToken = default)
        => RenderPng(sourceId, partId => RenderPart(measurement, partId, loadFile, cancellationToken), cancellationToken);

    /// <summary>
    /// Renders a composite sampling id to PNG from a per-part render delegate: every part scaled to
    /// a common <see cref="PartHeight"/>, drawn left to right on one strip. A plain id renders its
    /// single part unchanged.
    /// </summary>
    public static async Task<byte[]?> RenderPng(string sourceId, Func<string, Task<byte[]?>> renderPart, CancellationToken cancellationToken = default)
    {
        string[] parts = Parts(sourceId);
        // An id of only the prefix, or only separators, splits to nothing because empty entries
        // are removed.
        if (parts.Length == 0) return null;
        // A single part is returned as its own bytes, without decoding, scaling or re-encoding.
        if (parts.Length == 1) return await renderPart(parts[0]);

        List<Image<Rgba32>> partImages = new(parts.Length);
        try
        {
            foreach (string partId in parts)
            {
                byte[]? data = await renderPart(partId);
                // One missing or empty part fails the whole composite rather than leaving a gap in
                // the strip. Images already loaded are still disposed by the finally block.
                if (data is null || data.Length == 0) return null;
                Image<Rgba32> image = Image.Load<Rgba32>(data);
                if (image.Height != PartHeight)
                {
                    // Width keeps the aspect ratio, e.g. 1024×768 becomes round(1024 × 512/768) =
                    // 683×512. The floor of 1 keeps a very narrow image from getting a zero width.
                    int width = Math.Max(1, (int)Math.Round(image.Width * (PartHeight / (double)image.Height)));
                    image.Mutate(context => context.Resize(width, PartHeight, KnownResamplers.Bicubic));
                }
                partImages.Add(image);
            }

            using Image<Rgba32> composite = new(
                partImages.Sum(image => image.Width),
                PartHeight,
                (Rgba32)Color.Black);
            // Parts are placed flush, left to right, in id order. The canvas width is exactly the
            // sum of the part widths, so nothing is clipped.
            int x = 0;
            foreach (Image<Rgba32> partImage in partImages)
            {
                Point position = new(x, 0);
                composite.Mutate(context => context.DrawImage(partImage, position, 1f));
                x += partImage.Width;
            }
            using MemoryStream output = new();
            composite.Save(output, new PngEncoder());
            return output.ToArray();
        }
        finally
        {
            // Each part image is disposed on every path, including early null returns and
            // exceptions thrown by decoding or resizing.
            foreach (Image<Rgba32> image in partImages) image.Dispose();
        }
    }

    /// <summary>
    /// Renders one part of a composite, whichever store carries it: a port file, or — for a
    /// heightmap part — the plot chart the heightmap module renders.
    /// </summary>
    public static async Task<byte[]?> RenderPart(
        CompactMeasurement measurement,
        string partId,
        Func<string, Task<byte[]?>> loadFile,
        CancellationToken cancellationToken)
    {
        FileReference? image = PredictionMetrics.FindImage(measurement, partId);
        // A port file takes precedence over heightmap plot data when the measurement carries both
        // for the same part id.
        if (image is not null) return await loadFile(image.Id);
        if (HeightmapPredictionSource.CarriesPlotData(measurement, partId))
            return await HeightmapPredictionSource.RenderPng(measurement, partId, loadFile, cancellationToken);
        return null;
    }
}
