/*
 * Builds a complete PNG file in memory from tightly packed 8-bit RGB pixels. EncodeRgb writes the
 * signature, an IHDR header, a single zlib-compressed IDAT chunk and an empty IEND chunk.
 * WriteChunk frames each chunk with its length and a CRC-32 computed by Update from the lookup
 * table that BuildCrcTable fills once.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>Minimal dependency-free PNG encoder.</summary>
public static class PngEncoder
{
    /// <summary>
    /// Static readonly, so the 256-entry table is built once and then shared by every WriteChunk
    /// call.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    public static byte[] EncodeRgb(int width, int height, ReadOnlySpan<byte> rgb)
    {
        int rowBytes = width * 3;
        // Bytes beyond width × height × 3 are ignored. For example, width 2 and height 1 need 6
        // bytes, and each row is read at offset y × 6.
        if (rgb.Length < width * height * 3)
        {
            throw new ArgumentException("Pixel buffer is smaller than width × height × 3.", nameof(rgb));
        }

        using MemoryStream png = new();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        // Bytes 10 to 12 stay zero, which selects deflate compression, the standard filter method
        // and no interlacing.
        byte[] header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0), width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // 8 bits per sample
        header[9] = 2; // RGB, no alpha
        WriteChunk(png, "IHDR", header);

        using MemoryStream compressed = new();
        // The compressed stream is left open, and disposing the zlib stream at the end of the
        // block flushes the final deflate block before ToArray reads it.
        using (ZLibStream zlib = new(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                // Each scanline must begin with a filter-type byte. So 2×1 pixels become 7
                // uncompressed bytes: 0 followed by 6 RGB bytes.
                zlib.WriteByte(0); // no per-scanline filter
                zlib.Write(rgb.Slice(y * rowBytes, rowBytes));
            }
        }

        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);
        byte[] typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);

        // The CRC covers the chunk type and its data, but not its length.
        uint crc = 0xFFFFFFFFu;
        crc = Update(crc, typeBytes);
        crc = Update(crc, data);
        Span<byte> checksum = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(checksum, crc ^ 0xFFFFFFFFu);
        output.Write(checksum);
    }

    private static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint value = n;
            for (int bit = 0; bit < 8; bit++)
            {
                // 0xEDB88320 is the bit-reversed CRC-32 polynomial. Each table entry is the
                // remainder after the eight shifts for one byte value.
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            }

            table[n] = value;
        }

        return table;
    }
}
