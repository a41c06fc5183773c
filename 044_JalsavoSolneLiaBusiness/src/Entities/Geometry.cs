namespace Jalsavo.SolneLia.Entities
{
    /// <summary>A point on the pixel grid.</summary>
    public readonly record struct PointInt(int X, int Y);

    /// <summary>A point with sub-pixel position, such as a centroid.</summary>
    public readonly record struct PointFloat(float X, float Y);

    /// <summary>A size in whole pixels.</summary>
    public readonly record struct SizeInt(int Width, int Height);
}
