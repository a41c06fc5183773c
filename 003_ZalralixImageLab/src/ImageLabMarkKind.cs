/*
 * Defines four mark kinds: a point, a line, an area and a strike-out.
 */
namespace Zalralix.ImageLab;

public enum ImageLabMarkKind
{
    Point,
    Line,
    Area,
    StrikeOut
}
