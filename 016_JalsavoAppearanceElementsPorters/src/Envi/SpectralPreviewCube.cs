/*
 * Packs a small reflectance cube, with per-pixel Lab and sRGB, into one zlib-compressed byte array
 * and unpacks it again. Write computes the full size from Width, Height and Bands, fills a flat
 * buffer field by field, then compresses it. Read inflates only the fixed header first and rejects
 * sizes beyond MaxSide and MaxValues before it allocates and reads the rest. Reflectance is
 * quantized to steps of 1/10000, so a round trip does not return the exact floats. Spectrum and
 * MeanSpectrum read the flat Reflectance array directly.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// A hyperspectral cube, packed for the viewer.
///
/// Layout before compression, all little-endian: <c>OMXHSI01</c>, then width, height, bands,
/// binning (Int32 each), then the wavelengths as Float64, then per pixel Uint16 reflectance ×
/// 10000 for each band, the Lab of that pixel as three Float32, and its RGB as three bytes
/// stored as four. Byte positions are therefore computable from the dimensions alone. The
/// whole stream is zlib-compressed.
/// </summary>
public sealed class SpectralPreviewCube
{
    /// <summary>
    /// Eight bytes that open every packed cube; Read checks them before anything else.
    /// </summary>
    private static readonly byte[] Magic = "OMXHSI01"u8.ToArray();

    /// <summary>
    /// Read refuses a width or height above this; Write does not check it.
    /// </summary>
    public const int MaxSide = 256;

    /// <summary>
    /// Upper bound on width × height × bands accepted by Read, which caps its allocation.
    /// </summary>
    public const int MaxValues = 4_000_000;

    /// <summary>
    /// A reflectance of 0.5 is stored as 5000; one stored step is 0.0001.
    /// </summary>
    private const double Scale = 10000d;
    public const string MimeType = "application/x-zalralix-spectral-preview";
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Binning { get; init; }
    public required double[] Wavelengths { get; init; }

    /// <summary> Width × Height × Bands, row-major by pixel. </summary>
    public required float[] Reflectance { get; init; }

    /// <summary> Width × Height × 3, the CIELAB value of the pixel's spectrum. </summary>
    public required float[] Lab { get; init; }

    /// <summary> Width × Height × 3, the sRGB value of the pixel's spectrum. </summary>
    public required byte[] Rgb { get; init; }

    public int Bands => Wavelengths.Length;

    /// <summary> The spectrum of one pixel. </summary>
    public double[] Spectrum(int x, int y)
    {
        // Bands values per pixel and pixels row by row, so pixel (x, y) starts at (y × Width + x)
        // × Bands.
        var offset = (y * Width + x) * Bands;
        return Enumerable.Range(0, Bands).Select(b => (double)Reflectance[offset + b]).ToArray();
    }

    /// <summary>
    /// Mean reflectance over a rectangle of pixels. A rectangle with nothing in it comes back
    /// as NaN throughout.
    /// </summary>
    public double[] MeanSpectrum(int x0, int y0, int width, int height)
    {
        var sum = new double[Bands];
        var count = 0;
        // The loop bounds clip the rectangle to the cube, so a rectangle partly outside averages
        // only its inside pixels.
        for (var y = Math.Max(0, y0); y < Math.Min(Height, y0 + height); y++)
            for (var x = Math.Max(0, x0); x < Math.Min(Width, x0 + width); x++)
            {
                var offset = (y * Width + x) * Bands;
                for (var b = 0; b < Bands; b++) sum[b] += Reflectance[offset + b];
                count++;
            }
        return sum.Select(s => count > 0 ? s / count : double.NaN).ToArray();
    }

    public byte[] Write()
    {
        // Two bytes per band, plus 12 for Lab and 4 for RGB with its padding byte: 31 bands take
        // 78 bytes per pixel.
        var perPixel = Bands * 2 + 16;
        // Magic, four Int32 fields, one Float64 per wavelength, then the pixels.
        var cube = new byte[Magic.Length + 16 + Bands * 8 + Width * Height * perPixel];
        var span = cube.AsSpan();
        Magic.CopyTo(span);
        var offset = Magic.Length;
        foreach (var v in new[] { Width, Height, Bands, Binning })
        {
            BinaryPrimitives.WriteInt32LittleEndian(span[offset..], v);
            offset += 4;
        }
        foreach (var w in Wavelengths)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(span[offset..], w);
            offset += 8;
        }
        for (var p = 0; p < Width * Height; p++)
        {
            for (var b = 0; b < Bands; b++)
            {
                var value = Reflectance[p * Bands + b];
                // NaN and infinity store as 0; other values are rounded and clamped to UInt16, so
                // 7.0 would be 70000 and stores as 65535, and negatives store as 0.
                var scaled = float.IsFinite(value) ? Math.Clamp(Math.Round(value * Scale), 0, 65535) : 0;
                BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)scaled);
                offset += 2;
            }
            for (var c = 0; c < 3; c++)
            {
                BinaryPrimitives.WriteSingleLittleEndian(span[offset..], Lab[p * 3 + c]);
                offset += 4;
            }
            cube[offset++] = Rgb[p * 3];
            cube[offset++] = Rgb[p * 3 + 1];
            cube[offset++] = Rgb[p * 3 + 2];
            // The fourth RGB byte stays zero.
            offset++;
        }

        using var stream = new MemoryStream();
        // The zlib stream is disposed before ToArray so its final block is flushed; leaveOpen
        // keeps the MemoryStream readable after that.
        using (var zlib = new ZLibStream(stream, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(cube);
        return stream.ToArray();
    }

    public static SpectralPreviewCube Read(byte[] data)
    {
        using var inflater = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
        var header = new byte[Magic.Length + 16];
        // Only the header is inflated first, so the size checks run before the large buffer is
        // allocated.
        if (inflater.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length || !header.AsSpan().StartsWith(Magic))
            throw new FormatException("Not a spectral preview cube (expected " + Encoding.ASCII.GetString(Magic) + ").");
        var offset = Magic.Length;
        var width = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(offset));
        var height = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(offset + 4));
        var bands = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(offset + 8));
        var binning = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(offset + 12));
        offset += 16;
        // Negative sizes and cubes above the limits are refused; the product is computed in long
        // so it cannot wrap.
        if (width is < 0 or > MaxSide || height is < 0 or > MaxSide || bands is < 0 or > MaxValues
            || (long)width * height * bands > MaxValues)
            throw new FormatException($"Spectral preview cube of {width} × {height} pixels and {bands} bands exceeds the supported size.");
        // Same layout as Write: 256 × 256 pixels with 31 bands need 24 + 248 + 65536 × 78 =
        // 5,112,080 bytes.
        var length = header.Length + (long)bands * 8 + (long)width * height * (bands * 2L + 16);
        var cube = new byte[length];
        header.CopyTo(cube, 0);
        var remaining = cube.Length - header.Length;
        // ReadAtLeast keeps reading until the body is full or the stream ends, so fewer bytes than
        // needed means truncated data; anything after the body is not read.
        if (inflater.ReadAtLeast(cube.AsSpan(header.Length), remaining, throwOnEndOfStream: false) < remaining)
            throw new FormatException($"Spectral preview cube is truncated: {width} × {height} pixels and {bands} bands need {length} bytes.");
        var span = new ReadOnlySpan<byte>(cube);
        var wavelengths = new double[bands];
        for (var b = 0; b < bands; b++)
        {
            wavelengths[b] = BinaryPrimitives.ReadDoubleLittleEndian(span[offset..]);
            offset += 8;
        }
        var reflectance = new float[width * height * bands];
        var lab = new float[width * height * 3];
        var rgb = new byte[width * height * 3];
        for (var p = 0; p < width * height; p++)
        {
            for (var b = 0; b < bands; b++)
            {
                // Dividing by 10000 gives back the quantized value; values clamped by Write stay
                // clamped, so nothing returns above 6.5535 or below 0.
                reflectance[p * bands + b] = (float)(BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]) / Scale);
                offset += 2;
            }
            for (var c = 0; c < 3; c++)
            {
                lab[p * 3 + c] = BinaryPrimitives.ReadSingleLittleEndian(span[offset..]);
                offset += 4;
            }
            rgb[p * 3] = span[offset++];
            rgb[p * 3 + 1] = span[offset++];
            rgb[p * 3 + 2] = span[offset++];
            offset++;
        }
        return new SpectralPreviewCube
        {
            Width = width, Height = height, Binning = binning,
            Wavelengths = wavelengths, Reflectance = reflectance, Lab = lab, Rgb = rgb
        };
    }
}
