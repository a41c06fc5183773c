namespace BlueHaze.Core;

/// <summary>
/// A single live frame: raw 16-bit pixels plus the metadata that matters.  All
/// science here is done in units of these DN (data numbers), NOT normalised.
/// </summary>
public sealed record Frame(
    int Width,
    int Height,
    int BitDepth,
    ushort[] Pixels,
    double ExposureMs,
    double Gain)
{
    /// <summary>
    /// E.g. BitDepth 12 gives 4095, the saturation level in DN.
    /// </summary>
    public int MaxValue => (1 << BitDepth) - 1;

    /// <summary>
    /// Row-major: x is the column and y the row, so Pixels.Length must be at least Width*Height.
    /// </summary>
    public ushort this[int x, int y] => Pixels[y * Width + x];
}
