namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest.Export;

using System;
using System.Buffers.Binary;

/// <summary>
/// Greyscale BMPs. Only uncompressed 8bpp files are read - anything
/// else isn't something to guess at, so TryRead produces none of it.
/// </summary>
internal readonly record struct GreyBitmap(int Width, int Height, byte[] Pixels)
{
    /// <summary>
    /// The bitmap's pixels, top row first, or null when the file
    /// isn't one this can read.
    /// </summary>
    public static GreyBitmap? TryRead(byte[] file)
    {
        const int HeaderSize = 54;

        // Besides the 'BM' signature, the length check keeps every header field read below inside
        // the array.
        if (file is null || file.Length <= HeaderSize || file[0] != 0x42 || file[1] != 0x4D)
        {
            return null;
        }

        var offset = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(10));
        var width = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(18));
        var signedHeight = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(22));
        var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(28));
        var compression = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(30));

        // A zero height is rejected; a negative one marks a top-down file and is accepted.
        if (bitCount != 8 || compression != 0 || width <= 0 || signedHeight == 0)
        {
            return null;
        }

        var height = Math.Abs(signedHeight);
        var bottomUp = signedHeight > 0;
        // Rows are padded to a multiple of 4 bytes, so a width of 5 gives a stride of 8.
        var stride = (width + 3) & ~3;

        // Checking every padded row against the file length before copying means the copy loop
        // cannot run past the end.
        if (offset < 0 || offset + ((long)stride * height) > file.Length)
        {
            return null;
        }

        var pixels = new byte[width * height];

        for (var row = 0; row < height; row++)
        {
            // Bottom-up files store the last row first, so row 0 of the output comes from the
            // final stored row.
            var source = bottomUp ? height - 1 - row : row;
            Buffer.BlockCopy(file, offset + (source * stride), pixels, row * width, width);
        }

        return new(width, height, pixels);
    }
}
