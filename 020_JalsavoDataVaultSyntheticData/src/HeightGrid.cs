namespace Jalsavo.DataVault.SyntheticData;

/// <summary>
/// A height map: Rows by Columns heights in µm, row after row, with the pixel size in mm.
/// </summary>
public sealed record HeightGrid(int Columns, int Rows, float[] Heights, double PixelSize);
