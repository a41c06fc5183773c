/*
 * Defines one colour class as an inclusive HSV range plus an accepted particle area range. Hue
 * uses OpenCV's 0 to 179 scale and wraps when HueMin exceeds HueMax.
 */
namespace Jalsavo.SolneLia.Imaging.Entities;

public sealed record ColorClassDefinition
{
    public required string Name { get; init; }
    public required int HueMin { get; init; }
    public required int HueMax { get; init; }
    public int SaturationMin { get; init; } = 0;
    public int SaturationMax { get; init; } = 255;
    public int ValueMin { get; init; } = 0;
    public int ValueMax { get; init; } = 255;
    public double MinAreaPixels { get; init; }
    public double? MaxAreaPixels { get; init; }
}
