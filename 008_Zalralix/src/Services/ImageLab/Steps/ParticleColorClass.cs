/*
 * Holds one user-editable HSV color class for particle counting and converts it into the
 * ColorClassDefinition that ParticleCountStep passes to ParticleAnalysis. The overlay color stays
 * on this class and is left out of the definition. ParticleCountStep matches it back to each
 * result by list position.
 */
using Jalsavo.SolneLia.Imaging.Business;
using Jalsavo.SolneLia.Imaging.Entities;

namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// One detection class of the particle-count layer: an HSV range plus its display color.
/// </summary>
public sealed class ParticleColorClass
{
    public string Name { get; set; } = "Class";

    public int HueMin { get; set; }

    /// <summary>
    /// With HueMin at 0, this default covers the whole 0–179 hue scale, so a new class selects by
    /// saturation and value alone.
    /// </summary>
    public int HueMax { get; set; } = 179;

    /// <summary>
    /// The default saturation and value floors of 100 exclude dark and greyish pixels.
    /// </summary>
    public int SaturationMin { get; set; } = 100;

    public int SaturationMax { get; set; } = 255;

    public int ValueMin { get; set; } = 100;

    public int ValueMax { get; set; } = 255;

    public double MinAreaPixels { get; set; } = 10;

    public double? MaxAreaPixels { get; set; }

    public string OverlayColor { get; set; } = "#22c55e";

    /// <summary>Preset class (hue in OpenCV's 0–179 scale).</summary>
    public static ParticleColorClass Preset(string name, int hueMin, int hueMax, string overlayColor)
    {
        // Only the name, hue bounds and overlay color are set, so saturation, value and area
        // limits keep their property defaults.
        return new ParticleColorClass { Name = name, HueMin = hueMin, HueMax = hueMax, OverlayColor = overlayColor };
    }

    public ColorClassDefinition ToDefinition()
    {
        // Every range and area field is copied, but OverlayColor is not.
        return new ColorClassDefinition
        {
            Name = Name,
            HueMin = HueMin,
            HueMax = HueMax,
            SaturationMin = SaturationMin,
            SaturationMax = SaturationMax,
            ValueMin = ValueMin,
            ValueMax = ValueMax,
            MinAreaPixels = MinAreaPixels,
            MaxAreaPixels = MaxAreaPixels
        };
    }
}
