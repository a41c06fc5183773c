namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest.Export;

using System;
using System.Buffers;
using System.Buffers.Binary;

/// <summary>
/// A .resMap reflectance grid. Files whose geometry doesn't check out
/// are reported as missing rather than guessed at.
/// </summary>
internal readonly record struct ResMap(int Columns, int Lines, byte[] Values)
{
    /// <summary>
    /// The grid starts this many bytes in; anything no longer than this holds no cells and is
    /// rejected.
    /// </summary>
    private const int HeaderSize = 256;

    public int Cells => Columns * Lines;

    /// <summary>
    /// The stored grid, or null when there is no well-formed grid to
    /// take from - an absent file, a wrong magic value, a non-positive
    /// size or a size disagreement.
    /// </summary>
    public static ResMap? TryRead(byte[] file)
    {
        if (file is null || file.Length <= HeaderSize)
        {
            return null;
        }

        var magic = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(0));
        var columns = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(4));
        var lines = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(8));

        // Each cell takes 8 bytes, so a 10 by 4 grid needs exactly 320 bytes after the header. The
        // long product keeps large sizes from wrapping into a false match.
        if (magic != -7 || columns <= 0 || lines <= 0 || (long)columns * lines * 8 != file.Length - HeaderSize)
        {
            return null;
        }

        // Values holds the raw cell bytes, 8 per cell, not one byte per cell.
        return new(columns, lines, file[HeaderSize..]);
    }
}
