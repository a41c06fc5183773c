using OpenCvSharp;

namespace Zalralix.ImageLab;

/// <summary>
/// A region of a selection mask, held as an 8-bit plane whose rows are ImageWidth wide, together with the
/// region's bounds (Left, Top, Width, Height).
///
/// ImageWidth is the full raster width the region was cut from; Values is indexed with it as the row stride.
/// </summary>

public sealed record MaskRegion(byte[] Values, int Left, int Top, int Width, int Height, int ImageWidth)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public byte At(int x, int y)
    {
        // Coordinates are full-raster, not relative to Left and Top, and are not bounds-checked.
        return Values[(y * ImageWidth) + x];
    }

    public bool Contains(int x, int y)
    {
        // Values above 127 count as selected, so 128 is inside and 127 is not.
        return At(x, y) > 127;
    }

    /// <summary>
    /// A Mat of <paramref name="imageHeight"/> rows and ImageWidth columns holding a copy of Values, so that
    /// disposing the Mat leaves this region's data untouched.
    /// </summary>
    public Mat ToMat(int imageHeight)
    {
        var mat = new Mat(imageHeight, ImageWidth, MatType.CV_8UC1);
        // Copies Values.Length bytes, so Values must hold no more than imageHeight times
        // ImageWidth bytes.
        System.Runtime.InteropServices.Marshal.Copy(Values, 0, mat.Data, Values.Length);
        return mat;
    }
}
