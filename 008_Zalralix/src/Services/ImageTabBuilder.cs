/*
 * Turns a measurement's file collections into display tabs. Build checks a fixed set of source ids
 * in a fixed order and adds a tab only when matching collections exist. It then gathers every
 * remaining image collection into a final catch-all tab, while GetFileCollections does the per-tab
 * matching. A collection counts only if at least one of its files has a MIME type starting with
 * "image/".
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

public static class ImageTabBuilder
{
    /// <summary>
    /// Every source id claimed by a dedicated tab. Collections with these ids are kept out of the
    /// catch-all Images tab, so ids for a new dedicated tab must be added here too or their
    /// collections show up in two tabs.
    /// </summary>
    private static readonly HashSet<string> KnownSourceIds = new()
    {
        "Img0001", "Img0008", "Img0009", "Img0014",
        "ImgL0001", "ImgL0002",
        "Img0005", "Img0006", "Img0007",
        "Img0003", "Img0002", "Img0010", "Img0004",
        "Img0012", "Img0013"
    };

    /// <summary>
    /// Tabs come out in the order of the checks below. The list is empty when no collection holds
    /// an image file.
    /// </summary>
    public static List<ImageTab> Build(CompactMeasurement measurement)
    {
        var tabs = new List<ImageTab>();

        // LED image = ImgL0001 + ImgL0002 combined
        var ledFiles = GetFileCollections(measurement, "ImgL0001");
        var ledFiles2 = GetFileCollections(measurement, "ImgL0002");
        // Only ImgL0001 decides whether the LED tab exists, and ImgL0002 collections are appended
        // after it. With one image collection under each id, the tab carries two, ImgL0001's
        // first.
        if (ledFiles.Count > 0)
        {
            var combined = new List<FileCollection>(ledFiles);
            combined.AddRange(ledFiles2);
            tabs.Add(new ImageTab(ImageTabType.LedImage, "LED Image", combined));
        }

        // Grain image = Img0009 only
        var grainFiles = GetFileCollections(measurement, "Img0009");
        if (grainFiles.Count > 0)
        {
            tabs.Add(new ImageTab(ImageTabType.GrainImage, "Grain Image", grainFiles));
        }

        // Surface image = Img0008 only
        var surfaceFiles = GetFileCollections(measurement, "Img0008");
        if (surfaceFiles.Count > 0)
        {
            tabs.Add(new ImageTab(ImageTabType.Surface, "Surface", surfaceFiles));
        }

        // Cross-Cut = Img0005+0006+0007
        var crossCutFiles = GetFileCollections(measurement, "Img0005", "Img0006", "Img0007");
        if (crossCutFiles.Count > 0)
        {
            tabs.Add(new ImageTab(ImageTabType.CrossCut, "Cross-Cut", crossCutFiles));
        }

        // Scratch Image = Img0003+0002+0010+0004
        var scratchFiles = GetFileCollections(measurement, "Img0003", "Img0002", "Img0010", "Img0004");
        if (scratchFiles.Count > 0)
        {
            tabs.Add(new ImageTab(ImageTabType.ScratchImage, "Scratch Image", scratchFiles));
        }

        // Features (Watershed) = Img0012
        var watershedFiles = GetFileCollections(measurement, "Img0012");
        if (watershedFiles.Count > 0)
        {
            tabs.Add(new ImageTab(ImageTabType.Watershed, "Features", watershedFiles));
        }

        // Waviness = Img0013
        var wavinessFiles = GetFileCollections(measurement, "Img0013");
        if (wavinessFiles.Count > 0)
        {
            tabs.Add(new ImageTab(ImageTabType.Waviness, "Waviness", wavinessFiles));
        }

        // Sample Image = Img0001
        var sampleFiles = GetFileCollections(measurement, "Img0001");
        if (sampleFiles.Count > 0)
        {
            tabs.Add(new ImageTab(ImageTabType.Sample, "Sample Image", sampleFiles));
        }

        // Spot Image = Img0014
        var spotFiles = GetFileCollections(measurement, "Img0014");
        if (spotFiles.Count > 0)
        {
            tabs.Add(new ImageTab(ImageTabType.Spot, "Spot Image", spotFiles));
        }

        // Images = anything with an image MIME type not in the above sources
        var imageFiles = measurement.Files
            .Where(fc => !KnownSourceIds.Contains(fc.SourceId) && fc.Files.Any(f => f.MimeType?.StartsWith("image/") == true))
            .ToList();
        // A collection with an unlisted source id reaches this tab only if it holds an image file,
        // the same test the dedicated tabs use.
        if (imageFiles.Count > 0)
        {
            tabs.Add(new ImageTab(ImageTabType.Images, "Images", imageFiles));
        }

        return tabs;
    }

    /// <summary>
    /// Keeps collections in their order within measurement.Files, not the order of sourceIds. If
    /// the measurement stores Img0007 first, the Cross-Cut tab lists it before Img0005. A null MIME
    /// type counts as not an image.
    /// </summary>
    private static List<FileCollection> GetFileCollections(CompactMeasurement measurement, params string[] sourceIds)
    {
        return measurement.Files
            .Where(fc => sourceIds.Contains(fc.SourceId) && fc.Files.Any(f => f.MimeType?.StartsWith("image/") == true))
            .ToList();
    }
}
