/*
 * Builds a complete greyscale PNG in memory: the signature, an IHDR chunk with size and bit depth,
 * one IDAT chunk of zlib-compressed rows, then an empty IEND. Each row starts with a filter byte
 * of 0, and 16-bit samples are byte-swapped to big-endian first. Chunk framing goes through
 * WriteChunk, while Crc32 and its lookup table compute the CRC-32 over a chunk's type and data
 * bytes.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Jalsavo.Sdk.Devices.Business.Helpers;

/// <summary>
/// Minimal encoder for single-channel grey PNGs (8 or 16 bit/pixel, filter None on every row, non-interlaced).
/// </summary>
public static partial class PngEncoder
{
    /// <summary>
    /// The fixed eight-byte PNG file signature, written before any chunk.
    /// </summary>
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Built once when the class is first used, so Crc32 only does table lookups.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Encodes tightly packed 8 bit/pixel greyscale pixels (row-major, <paramref name="width"/>×<paramref name="height"/>)
    /// as a PNG.
    /// </summary>
    public static byte[] EncodeGray8(ReadOnlySpan<byte> pixels, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Image dimensions must be positive.");
        }

        // Extra trailing bytes are ignored, since only width*height bytes are read, row by row.
        if (pixels.Length < width * height)
        {
            throw new ArgumentException($"Pixel buffer holds {pixels.Length} bytes but {width}x{height} needs {width * height}.", nameof(pixels));
        }

        using var output = new MemoryStream();
        output.Write(Signature);

        // IHDR payload: width and height as big-endian 32-bit values, then bit depth. Bytes 9–12
        // are not written here; as zeros they mean greyscale, deflate, standard filtering and no
        // interlace.
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        header[8] = 8;    // bit depth
        WriteChunk(output, "IHDR", header);

        using var compressed = new MemoryStream();
        // The zlib stream must be disposed before the buffer is read, because disposal flushes the
        // last deflate block and the checksum trailer. leaveOpen keeps compressed readable
        // afterwards.
        using (var deflate = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (var row = 0; row < height; row++)
            {
                // Each scanline is prefixed with its filter type, so a 3×2 image feeds 2×(1+3)=8
                // bytes to the compressor.
                deflate.WriteByte(0);                                   // filter type None
                deflate.Write(pixels.Slice(row * width, width));
            }
        }
        // GetBuffer can return an array longer than the data written, so the span is cut to
        // Length.
        WriteChunk(output, "IDAT", compressed.GetBuffer().AsSpan(0, (int)compressed.Length));

        WriteChunk(output, "IEND", ReadOnlySpan<byte>.Empty);

        return output.ToArray();
    }

    /// <summary>
    /// Encodes tightly packed little-endian 16 bit/pixel greyscale words (row-major) as a PNG, byte-swapping to the
    /// big-endian on-disk representation PNG mandates.
    /// </summary>
    public static byte[] EncodeGray16(ReadOnlySpan<byte> pixels, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Image dimensions must be positive.");
        }

        if (pixels.Length < width * height * 2)
        {
            throw new ArgumentException($"Pixel buffer holds {pixels.Length} bytes but {width}x{height} 16-bit needs {width * height * 2}.", nameof(pixels));
        }

        using var output = new MemoryStream();
        output.Write(Signature);

        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        header[8] = 16;   // bit depth
        WriteChunk(output, "IHDR", header);

        using var compressed = new MemoryStream();
        using (var deflate = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            // One scratch row of 2 bytes per sample, reused for every scanline.
            var rowOut = new byte[width * 2];
            for (var row = 0; row < height; row++)
            {
                deflate.WriteByte(0);
                var source = pixels.Slice(row * width * 2, width * 2);
                for (var column = 0; column < width; column++)
                {
                    // Input is a little-endian uint16 (low, high); PNG wants big-endian (high, low).
                    rowOut[column * 2] = source[column * 2 + 1];
                    // Example: the word 0x1234 arrives as 34 12 and leaves as 12 34.
                    rowOut[column * 2 + 1] = source[column * 2];
                }
                deflate.Write(rowOut);
            }
        }
        WriteChunk(output, "IDAT", compressed.GetBuffer().AsSpan(0, (int)compressed.Length));

        WriteChunk(output, "IEND", ReadOnlySpan<byte>.Empty);

        return output.ToArray();
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            var value = index;
            for (var bit = 0; bit < 8; bit++)
            {
                // Reflected CRC-32 polynomial; each entry is the remainder for one byte value
                // after eight shift steps.
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            }
            table[index] = value;
        }
        return table;
    }

    private static uint Crc32(ReadOnlySpan<byte> typeBytes, ReadOnlySpan<byte> data)
    {
        // Starts at all ones and inverts at the end, as standard CRC-32 does. Type bytes go in
        // before data because the chunk CRC covers both.
        var crc = 0xFFFFFFFFu;
        foreach (var value in typeBytes)
        {
            crc = CrcTable[(int)((crc ^ value) & 0xFF)] ^ (crc >> 8);
        }
        foreach (var value in data)
        {
            crc = CrcTable[(int)((crc ^ value) & 0xFF)] ^ (crc >> 8);
        }
        return crc ^ 0xFFFFFFFFu;
    }
}
