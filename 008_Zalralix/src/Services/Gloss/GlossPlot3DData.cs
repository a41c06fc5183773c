namespace Zalralix.Services.Gloss;

/// <summary>
/// A height map: <see cref="Columns"/> × <see cref="Rows"/> heights, row by row from the bottom row up,
/// with the pixel size in mm along X and Y.
/// </summary>
public sealed class GlossPlot3DData
{
    public int Columns { get; set; }
    public int Rows { get; set; }
    public float[] HeightData { get; set; } = [];
    public double PixelSizeX { get; set; }
    public double PixelSizeY { get; set; }
}

/// <summary>A point on a height map in pixels.</summary>
public readonly record struct GlossPoint2d(double X, double Y);

/// <summary>Along which axis a profile is cut from a height map.</summary>
public enum ProfileDirection
{
    X,
    Y,
    Horizontal = X,
    Vertical = Y
}
