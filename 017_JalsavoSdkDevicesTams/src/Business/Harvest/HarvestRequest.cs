namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

    /// <summary>
    /// How much of the TAMS information model is transferred and exported for each measurement, cumulative
    /// and ordered by how little traffic it generates.
    /// </summary>
    public enum HarvestLevel
    {
        /// <summary>Metadata only: the data rows. No maps.</summary>
        Rows,
        /// <summary>Metadata plus the maps the processing produced.</summary>
        Maps,
        /// <summary>Metadata plus the maps and the reconstructed surface bitmaps.</summary>
        MapsSurface,
        /// <summary>Everything on the instrument except the withheld files.</summary>
        Full
    }

    /// <summary>Helpers for mapping TAMS file names to harvest levels and content categories.</summary>
    public static class HarvestLevelExtensions
    {
        /// <summary>Whether a file belongs at this level.</summary>
        public static bool Includes(this HarvestLevel level, string fileName)
        {
            // Withheld files are checked first, so even Full never requests a file the instrument
            // does not serve.
            if (HarvestContent.IsWithheld(fileName))
            {
                return false;
            }

            // Each level adds categories to the one below it, which is what Covers relies on when
            // it compares enum order.
            return level switch
            {
                HarvestLevel.Rows => HarvestContent.Of(fileName) == HarvestContent.Data,
                HarvestLevel.Maps => HarvestContent.Of(fileName) is HarvestContent.Data or HarvestContent.Maps,
                HarvestLevel.MapsSurface => HarvestContent.Of(fileName) is HarvestContent.Data or HarvestContent.Maps
                    or HarvestContent.SurfaceImage,
                HarvestLevel.Full => true,
                _ => false
            };
        }

        /// <summary>
        /// Whether a completed level supersedes a wanted one. Levels accumulate upwards, so a measurement
        /// harvested to a level already fetched everything the lower wanted level asks for.
        /// </summary>
        public static bool Covers(this HarvestLevel completed, HarvestLevel wanted) => completed >= wanted;
    }

/// <summary>File name classification for TAMS measurements.</summary>
public static class HarvestContent
{
    /// <summary>The data content type name.</summary>
    public const string Data = "data";
    /// <summary>The maps content type name.</summary>
    public const string Maps = "maps";
    /// <summary>The surface image content type name.</summary>
    public const string SurfaceImage = "surfaceImage";
    /// <summary>The result images content type name.</summary>
    public const string ResultImages = "resultImages";
    /// <summary>The captures content type name.</summary>
    public const string Captures = "captures";

    /// <summary>File names the data content derives exports from.</summary>
    private static readonly HashSet<string> DataExports = new(StringComparer.OrdinalIgnoreCase)
    {
        "OTF_data.txt",
        "OTF_normalized_data.txt",
        // The resampled spectra; the full resolution list is withheld.
        "spectra_resample.csv"
    };

    /// <summary>
    /// File names the measurement index declares but the instrument never serves.
    /// </summary>
    private static readonly HashSet<string> WithheldFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "spectra_full.csv",
        "Surface_Spectra_X.bmp",
        "Surface_Spectra_X_corrected.bmp",
        "OTF_normalized_graph.bmp"
    };

    /// <summary>The phase maps placed under the captures category.</summary>
    private static readonly HashSet<string> PhaseMapFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        // The phase maps and their unwrapped forms.
        // These come back under the captures category, not the maps category.
        "wpx.res", "wpy.res", "uwpx.res", "uwpxs.res", "uwpy.res", "uwpys.res",
        // The phase gradient maps.
        "grad_wpx.res", "grad_wpy.res"
    };

    /// <summary>
    /// Whether a file is withheld, that is never supplied by the instrument.
    /// </summary>
    public static bool IsWithheld(string fileName) => WithheldFiles.Contains(fileName);

    /// <summary>
    /// Whether a file is a phase map the processing pipeline produces.
    /// </summary>
    public static bool IsPhaseMap(string fileName) => PhaseMapFiles.Contains(fileName);

    /// <summary>
    /// Classifies a file by the category its extension and name place it in.
    /// A phase map is placed under captures, not maps.
    /// IsPhaseMap exposes the file-name predicate directly.
    /// </summary>
    public static string Of(string fileName)
    {
        // The order of checks matters: a phase map ends in .res and would otherwise be classed as
        // a map, so it is tested before the extension rule.
        if (DataExports.Contains(fileName)) return Data;
        if (IsPhaseMap(fileName)) return Captures;
        if (fileName.EndsWith(".res", StringComparison.OrdinalIgnoreCase)) return Maps;
        // The surface image list is matched ignoring case here, as the hash sets are, because it
        // is a plain list.
        if (SurfaceImageFiles.Contains(fileName, StringComparer.OrdinalIgnoreCase)) return SurfaceImage;
        // A withheld file such as OTF_normalized_graph.bmp is still classified as a result image
        // here; Includes drops it before this category matters.
        if (ResultImageFiles.Contains(fileName)) return ResultImages;
        // Any name not recognised falls back to captures, so at levels below Full an unknown file
        // is left out.
        return Captures;
    }

    /// <summary>File names the result images content type includes.</summary>
    private static readonly HashSet<string> ResultImageFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "used_fov.bmp",
        "OTF_normalized_graph.bmp",
        "line_tracking_horizontal.bmp",
        "line_tracking_vertical.bmp",
        "hdr.tiff"
    };

    /// <summary>File names the surface image content type includes.</summary>
    public static readonly IReadOnlyList<string> SurfaceImageFiles =
        ["surface_image.bmp", "surfaceimage.bmp"];
}
