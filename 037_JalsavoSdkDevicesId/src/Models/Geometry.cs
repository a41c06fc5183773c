namespace Jalsavo.Sdk.Devices.Id.Models
{
    /// <summary>
    /// A position in image pixels, with sub-pixel precision.
    /// </summary>
    public struct Coordinate
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// A point of the checkerboard outline, in image pixels.
    /// </summary>
    public readonly record struct PointD(double X, double Y);

    /// <summary>
    /// An axis-aligned rectangle in image pixels.
    /// </summary>
    public readonly record struct RectD(double X, double Y, double Width, double Height);

    /// <summary>
    /// A pixel found on an edge of the alignment target.
    /// </summary>
    public readonly record struct EdgeCoordinate(double X, double Y);
}
