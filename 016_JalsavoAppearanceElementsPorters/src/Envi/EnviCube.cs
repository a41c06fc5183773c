/*
 * Decodes the values of a raw ENVI cube into floats in whichever of the three interleave orders
 * its header names. Every read turns a coordinate into a flat value index with Index. Read or
 * Decode then turns that index into a byte offset past the header offset and converts it by the
 * header's data type and byte order. ReadLine is the bulk path and always returns one line band by
 * band; LineAverage builds on it, while Value, Spectrum and Band read value by value.
 */
using System.Buffers.Binary;

namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// A raw ENVI cube, decoded on request to floating point counts.
/// </summary>
public sealed class EnviCube
{
    private readonly ReadOnlyMemory<byte> _data;

    public EnviCube(EnviHeader header, ReadOnlyMemory<byte> data)
    {
        // ExpectedDataLength includes the header offset, so the length is measured from the first
        // byte of the data. Longer data passes the check, and its tail is never read.
        if (data.Length < header.ExpectedDataLength)
            throw new FormatException(
                $"ENVI data holds {data.Length} bytes, the header describes {header.ExpectedDataLength}.");

        Header = header;
        _data = data;
    }

    public EnviHeader Header { get; }
    public int Samples => Header.Samples;
    public int Lines => Header.Lines;
    public int Bands => Header.Bands;

    public float Value(int x, int y, int b) => Read(Index(x, y, b));

    /// <summary>All bands of one pixel.</summary>
    public float[] Spectrum(int x, int y)
    {
        var spectrum = new float[Bands];
        for (var b = 0; b < Bands; b++)
            spectrum[b] = Value(x, y, b);
        return spectrum;
    }

    /// <summary>
    /// One line of the cube, band by band, whatever the ordering of the file:
    /// BIL keeps a line together, BSQ and BIP are gathered into that order.
    /// </summary>
    public void ReadLine(int y, float[] target)
    {
        switch (Header.Interleave)
        {
            case EnviInterleave.Bil:
                // In BIL a line's bands lie one after another, each Samples values long, so the
                // line is one run of Bands*Samples values that already has the target's layout.
                Decode((long)y * Bands * Samples, Bands * Samples, target, 0);
                break;

            case EnviInterleave.Bip:
            {
                // BIP stores each pixel's bands together, so the line is decoded in one run and
                // then transposed: value (x, b) moves from x*Bands+b to b*Samples+x.
                var line = new float[Samples * Bands];
                Decode((long)y * Samples * Bands, line.Length, line, 0);
                for (var x = 0; x < Samples; x++)
                    for (var b = 0; b < Bands; b++)
                        target[b * Samples + x] = line[x * Bands + b];
                break;
            }

            default:
                // BSQ keeps each band as a whole image, so line y of band b is its own run of
                // Samples values starting at (b*Lines+y)*Samples, and it is written at offset
                // b*Samples.
                for (var b = 0; b < Bands; b++)
                    Decode(((long)b * Lines + y) * Samples, Samples, target, b * Samples);
                break;
        }
    }

    /// <summary>One band as an image.</summary>
    public float[] Band(int bandIndex)
    {
        var image = new float[Samples * Lines];
        for (var y = 0; y < Lines; y++)
            for (var x = 0; x < Samples; x++)
                image[y * Samples + x] = Value(x, y, bandIndex);
        return image;
    }

    /// <summary>The mean over all lines of each band and sample.</summary>
    public float[] LineAverage()
    {
        // Sums are kept in double so that adding many float lines loses less precision. Both
        // arrays use ReadLine's band-by-band layout, with index b*Samples+x.
        var sum = new double[Bands * Samples];
        var line = new float[Bands * Samples];
        for (var y = 0; y < Lines; y++)
        {
            ReadLine(y, line);
            for (var b = 0; b < line.Length; b++)
                sum[b] += line[b];
        }

        return sum.Select(value => (float)(value / Lines)).ToArray();
    }

    /// <summary>
    /// Maps (x, y, b) to a value index, not a byte offset. With 10 samples, 5 lines, 3 bands and
    /// (2, 1, 2), BIL gives (1*3+2)*10+2 = 52, BIP gives (1*10+2)*3+2 = 38, and BSQ gives
    /// (2*5+1)*10+2 = 112.
    /// </summary>
    private long Index(int x, int y, int b) => Header.Interleave switch
    {
        EnviInterleave.Bil => ((long)y * Bands + b) * Samples + x,
        EnviInterleave.Bip => ((long)y * Samples + x) * Bands + b,
        _ => ((long)b * Lines + y) * Samples + x,
    };

    private void Decode(long firstIndex, int count, float[] target, int targetOffset)
    {
        var width = Header.BytesPerValue;
        // The whole run is sliced before the type is checked, so a range past the end of the data
        // throws before anything is written to the target.
        var bytes = _data.Span.Slice((int)(Header.HeaderOffset + firstIndex * width), count * width);
        var bigEndian = Header.BigEndian;

        // Little-endian float32 and uint16 are read straight from that slice. Any other type or
        // byte order falls back to Read for each value, which slices the span again.
        if (Header.DataType == 4 && !bigEndian)
        {
            for (var index = 0; index < count; index++)
                target[targetOffset + index] = BinaryPrimitives.ReadSingleLittleEndian(bytes.Slice(index * 4, 4));
            return;
        }

        if (Header.DataType == 12 && !bigEndian)
            for (var index = 0; index < count; index++)
                target[targetOffset + index] = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(index * 2, 2));
        else
            for (var index = 0; index < count; index++)
                target[targetOffset + index] = Read(firstIndex + index);
    }

    private float Read(long index)
    {
        var width = Header.BytesPerValue;
        var bytes = _data.Span.Slice((int)(Header.HeaderOffset + index * width), width);
        var bigEndian = Header.BigEndian;

        // Each type is read at its own width and converted to float, so 32-bit and 64-bit integers
        // and doubles beyond float's 24-bit significand come back rounded. Type 1 is a single
        // unsigned byte with no byte order, and types outside this list throw.
        return Header.DataType switch
        {
            1 => bytes[0],
            2 => bigEndian ? BinaryPrimitives.ReadInt16BigEndian(bytes) : BinaryPrimitives.ReadInt16LittleEndian(bytes),
            12 => bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(bytes) : BinaryPrimitives.ReadUInt16LittleEndian(bytes),
            3 => bigEndian ? BinaryPrimitives.ReadInt32BigEndian(bytes) : BinaryPrimitives.ReadInt32LittleEndian(bytes),
            13 => bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes),
            4 => bigEndian ? BinaryPrimitives.ReadSingleBigEndian(bytes) : BinaryPrimitives.ReadSingleLittleEndian(bytes),
            5 => (float)(bigEndian ? BinaryPrimitives.ReadDoubleBigEndian(bytes) : BinaryPrimitives.ReadDoubleLittleEndian(bytes)),
            14 => bigEndian ? BinaryPrimitives.ReadInt64BigEndian(bytes) : BinaryPrimitives.ReadInt64LittleEndian(bytes),
            15 => bigEndian ? BinaryPrimitives.ReadUInt64BigEndian(bytes) : BinaryPrimitives.ReadUInt64LittleEndian(bytes),
            _ => throw new FormatException($"ENVI data type {Header.DataType} is not supported."),
        };
    }
}
