using System.Collections.Generic;
using System.Linq;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;

namespace Zalralix.Services;

/// <summary>A named set of region boundaries drawn on an image of the given reference size.</summary>
public sealed record RoiTemplate(string Name, double ImageWidth, double ImageHeight, List<RoiTemplateRegion> Regions)
{
    /// <summary>the regions as import regions, each carrying the template's reference image size</summary>
    public IReadOnlyList<SpectralImageRegion> ToImportRegions() =>
        Regions.Select(region => new SpectralImageRegion(
            region.Name,
            region.Shape,
            region.X,
            region.Y,
            region.Width,
            region.Height,
            ImageWidth,
            ImageHeight)).ToList();
}

/// <summary>
/// Shape holds one of the shape names defined in SpectralRois; X, Y, Width and Height are in
/// reference-image pixels.
/// </summary>
public sealed record RoiTemplateRegion(string Name, string Shape, double X, double Y, double Width, double Height);
