namespace Zalralix.Services;

/// <summary>The region system of a spectral import: the whole image, a grid, or the layout carried by a
/// <see cref="RoiTemplate"/>.</summary>
public sealed record SpectralImportRegions(string Mode = SpectralImportRegions.WholeImage, string? Template = null)
{
    /// <summary>one measurement covering the whole loaded image</summary>
    public const string WholeImage = "whole";
    /// <summary>
    /// Mode holds one of these names; Template is only read for the template mode.
    /// </summary>
    public const string Grid = "grid";

    /// <summary>the regions of a <see cref="RoiTemplate"/></summary>
    public const string TemplateRegions = "template";
}
