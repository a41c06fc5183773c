/*
 * Lists the four colour palettes for a height map; GreyScale is zero.
 */
namespace Zalralix.Services.Gloss;

public enum HeightmapPalette
{
    GreyScale,
    Rainbow,
    Glacial,
    Embers
}
