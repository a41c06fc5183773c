/*
 * Parses an AIX byte image into per-channel float frames and a band-by-channel matrix, then serves
 * them as a spectral cube one line at a time. Read checks the 64-byte header and resolves each
 * 20-byte tag table entry to a slice of the data. It dispatches on each tag's four-byte code, then
 * checks that frames, matrix and header agree before calling the private constructor. The
 * constructor copies the matrix once into zero-padded float rows, so ReadLine can compute every
 * output band as SIMD dot products of a pixel's channel values with one row. Comments, XMP and PHI
 * records are only stored and take no part in the reconstruction.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;

namespace Jalsavo.AppearanceElements.Porters.Devices.Aix;

/// <summary>
/// The channel rasters of an AIX file, turned into a spectral cube by the file's
/// Samples2Spectrum matrix. The file's <see cref="PhotometricInterpretations">PhotometricInterpretation (PHI)</see>
/// records are read as well.
/// </summary>
public sealed class AixFile : ISpectralCube
{
    /// <summary>
    /// The four ASCII characters at header bytes 4 to 7.
    /// </summary>
    public string Version { get; private init; } = "";

    /// <summary>
    /// Header value at byte 24, read as signed Fixed16.16; PpiY is the same at byte 28.
    /// </summary>
    public double PpiX { get; private init; }

    public double PpiY { get; private init; }

    public IReadOnlyList<string> Comments { get; private init; } = [];

    public IReadOnlyList<AixPhotometricInterpretation> PhotometricInterpretations { get; private init; } = [];

    public string? Xmp { get; private init; }
    /// <summary>
    /// One channel per FR tag, in ascending order of the tag's two-byte index.
    /// </summary>
    public int Channels => _frames.Length;
    public int Samples { get; }
    public int Lines { get; }

    /// <summary>
    /// Bands is the sample count of the S2SP wavelength raster, not the number of channels.
    /// </summary>
    public int Bands => Wavelengths.Length;

    public double[] Wavelengths { get; }

    /// <summary>
    /// False only when the matrix is square and within 1e-9 of identity, that is, when each band
    /// copies the channel at the same position; the count check runs first, so IsIdentity is
    /// reached only when Channels equals Bands.
    /// </summary>
    public bool Reconstructed => Channels != Bands || !IsIdentity();

    /// <summary>
    /// Each frame holds Samples × Lines values, row-major, already divided by the frame's scale.
    /// </summary>
    private readonly float[][] _frames;
    /// <summary>
    /// Band-major, Bands × Channels: entry band × Channels + c weights channel c in that band.
    /// </summary>
    private readonly double[] _matrix;
    /// <summary>
    /// The matrix as float, one row of _stride entries per band; entries past Channels stay zero.
    /// </summary>
    private readonly float[] _rows;
    private readonly int _stride;

    private AixFile(int width, int height, float[][] frames, double[] matrix, double[] wavelengths)
    {
        Samples = width;
        Lines = height;
        _frames = frames;
        _matrix = matrix;
        Wavelengths = wavelengths;
        var channels = frames.Length;
        // Channels rounded up to a whole number of SIMD vectors: with Vector<float>.Count 8, 6
        // channels give a stride of 8 and 9 channels give 16.
        _stride = (channels + Vector<float>.Count - 1) / Vector<float>.Count * Vector<float>.Count;
        _rows = new float[wavelengths.Length * _stride];
        for (var band = 0; band < wavelengths.Length; band++)
            for (var c = 0; c < channels; c++)
                _rows[band * _stride + c] = (float)matrix[band * channels + c];
    }
    /// <summary>
    /// 64 bytes is the fixed header that Read parses before the tag table.
    /// </summary>
    public static bool LooksLikeAix(ReadOnlySpan<byte> data) => data.Length >= 64 && data.StartsWith("AIX "u8);

    /// <summary>
    /// One line of the cube in <see cref="ISpectralCube.ReadLine"/>'s layout, band b of
    /// pixel x at <c>b × samples + x</c>.
    /// </summary>
    public void ReadLine(int y, float[] target)
    {
        var channels = _frames.Length;
        var bands = Bands;
        var width = Vector<float>.Count;
        // pixel is zeroed on allocation and only its first channels entries are ever written, so
        // the padding lanes meet the zero padding of each row and add nothing to acc.
        var pixel = new float[_stride];
        var rows = _rows.AsSpan();
        for (var x = 0; x < Samples; x++)
        {
            // Frames are row-major, so pixel (x, y) is element y × Samples + x of every frame.
            var index = y * Samples + x;
            for (var c = 0; c < channels; c++) pixel[c] = _frames[c][index];
            for (var band = 0; band < bands; band++)
            {
                var mask = rows.Slice(band * _stride, _stride);
                var acc = 0f;
                // Each step adds the dot product of one vector-width slice; with stride 16 and
                // width 8 that is two steps per band.
                for (var c = 0; c < _stride; c += width)
                    acc += Vector.Dot(new Vector<float>(pixel.AsSpan(c, width)), new Vector<float>(mask.Slice(c, width)));
                target[band * Samples + x] = acc;
            }
        }
    }

    private bool IsIdentity()
    {
        // Compares against 1 on the diagonal and 0 elsewhere.
        for (var band = 0; band < Bands; band++)
            for (var c = 0; c < Channels; c++)
                if (Math.Abs(_matrix[band * Channels + c] - (c == band ? 1 : 0)) > 1e-9) return false;
        return true;
    }

    /// <summary>
    /// Reads an AIX file from its bytes. Tags pointing outside the data, and matrices that
    /// don't match the frames, are refused rather than read around.
    /// </summary>
    public static AixFile Read(byte[] data)
    {
        if (!LooksLikeAix(data)) throw new FormatException("Not an AIX file: the header does not start with \"AIX \".");
        var span = data.AsSpan();

        var version = Encoding.ASCII.GetString(span.Slice(4, 4));
        // Header field at byte 12; 0 means the frame count is not checked against the tag table.
        var announcedFrames = BinaryPrimitives.ReadUInt16BigEndian(span[12..]);
        // checked turns values above Int32.MaxValue into an OverflowException rather than a
        // negative size.
        var width = checked((int)BinaryPrimitives.ReadUInt32BigEndian(span[16..]));
        var height = checked((int)BinaryPrimitives.ReadUInt32BigEndian(span[20..]));
        var ppiX = Fixed(span[24..]);
        var ppiY = Fixed(span[28..]);
        // The tag table starts at byte 64, 20 bytes per entry: a four-byte code followed by two
        // big-endian UInt64 values, an offset and a length in either order.
        var tagCount = checked((int)BinaryPrimitives.ReadUInt32BigEndian(span[60..]));
        // The long arithmetic keeps this size check from wrapping for large tag counts.
        if (width <= 0 || height <= 0 || 64L + tagCount * 20L > data.Length)
            throw new FormatException($"AIX header describes {width} × {height} pixels and {tagCount} tags, which the file of {data.Length} bytes cannot hold.");

        // Every entry is resolved before any tag is parsed, so one bad entry fails the whole read.
        var entries = new List<(byte[] code, int offset, int length)>();
        for (var i = 0; i < tagCount; i++)
        {
            var entry = span.Slice(64 + i * 20, 20);
            var code = entry[..4].ToArray();
            var first = BinaryPrimitives.ReadUInt64BigEndian(entry[4..]);
            var second = BinaryPrimitives.ReadUInt64BigEndian(entry[12..]);
            entries.Add(ResolveEntry(data, code, first, second));
        }

        // Sorted by frame index, so channel order follows the FR codes rather than the table
        // order; a repeated index replaces the earlier frame.
        var frames = new SortedDictionary<int, float[]>();
        // A later S2SP tag replaces an earlier one.
        double[]? matrix = null, wavelengths = null;
        var spectrumChannels = 0;
        var comments = new List<string>();
        var interpretations = new List<AixPhotometricInterpretation>();
        string? xmp = null;
        foreach (var (code, offset, length) in entries)
        {
            var tag = span.Slice(offset, length);
            // The last two code bytes of an FR tag are its big-endian frame index.
            if (code is [(byte)'F', (byte)'R', _, _])
                frames[BinaryPrimitives.ReadUInt16BigEndian(code.AsSpan()[2..])] = ReadFrame(tag, width, height);
            else if (code.AsSpan().SequenceEqual("S2SP"u8))
                (matrix, wavelengths, spectrumChannels) = ReadSamplesToSpectrum(tag);
            else if (code is [(byte)'P', (byte)'H', (byte)'I', _])
                interpretations.Add(ReadPhotometricInterpretation(tag, code[3]));
            else if (code is [(byte)'C', (byte)'M', (byte)'T', _])
            {
                // Latin-1 text from byte 4 up to at most byte 260 of the tag, with trailing NULs
                // and whitespace removed; blank comments are dropped.
                var text = Encoding.Latin1.GetString(tag.Slice(4, Math.Min(tag.Length, 260) - 4)).TrimEnd('\0').Trim();
                if (text.Length > 0) comments.Add(text);
            }
            else if (code.AsSpan().SequenceEqual("XMP "u8) && tag.Length >= 12)
            {
                // The declared length at byte 4 is clamped to what the tag holds after its 12-byte
                // prefix.
                var xmpLength = (int)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(tag[4..]), (ulong)(tag.Length - 12));
                xmp = Encoding.UTF8.GetString(tag.Slice(12, xmpLength));
            }
        }
        if (frames.Count == 0) throw new FormatException("The AIX file holds no frame (FR) tag.");
        if (matrix is null || wavelengths is null)
            throw new FormatException("The AIX file holds no Samples2Spectrum (S2SP) tag, so its channels cannot be turned into spectra.");
        // spectrumChannels is the matrix row width returned by ReadSamplesToSpectrum; the
        // constructor and ReadLine index the matrix with the frame count, so the two must be
        // equal.
        if (spectrumChannels != frames.Count)
            throw new FormatException($"The Samples2Spectrum matrix expects {spectrumChannels} channels, the file holds {frames.Count} frames.");
        if (announcedFrames != 0 && announcedFrames != frames.Count)
            throw new FormatException($"The AIX header announces {announcedFrames} frames, the tag table holds {frames.Count}.");

        // Frames become an array in ascending index order; the init block sets the metadata after
        // the constructor has built the padded rows.
        return new AixFile(width, height, frames.Values.ToArray(), matrix, wavelengths)
        {
            Version = version, PpiX = ppiX, PpiY = ppiY, Comments = comments,
            Xmp = xmp, PhotometricInterpretations = interpretations
        };
    }

    /// <summary>
    /// Tags locate their data by offset and length, and the two may be stored in either order:
    /// the order whose offset points at the tag's own code is taken.
    /// </summary>
    private static (byte[] code, int offset, int length) ResolveEntry(byte[] data, byte[] code, ulong first, ulong second)
    {
        // Order (first, second) is tried before (second, first). A pair is taken only if its slice
        // fits the data and the bytes at the offset repeat the code. So a length stored first
        // still resolves, as long as that length does not itself point at the code.
        foreach (var (o, l) in new[]{ (first, second), (second, first) })
            if (o + l <= (ulong)data.Length && o + 4 <= (ulong)data.Length && data.AsSpan((int)o, 4).SequenceEqual(code))
                return (code, (int)o, (int)l);
        throw new FormatException($"Tag {Describe(code)} points outside the file or not at its own code (values {first}, {second}).");
    }

    /// <summary>Width × height values at sample size 1, 2 or 4, raw or zlib, returned widened and divided by the frame's scale.</summary>
    private static float[] ReadFrame(ReadOnlySpan<byte> tag, int width, int height)
    {
        // Frame tag layout: sample size at byte 4, compression at byte 8, one scale sample at byte
        // 32, and pixel data right after it.
        var sampleSize = BinaryPrimitives.ReadUInt16BigEndian(tag[4..]);
        var compression = BinaryPrimitives.ReadUInt16BigEndian(tag[8..]);
        if (sampleSize is not (1 or 2 or 4)) throw new FormatException($"AIX frame with {sampleSize} bytes per sample; only 1 (UInt8), 2 (UInt16) and 4 (float) are defined.");
        var scale = Sample(tag.Slice(32, sampleSize), sampleSize);
        // A zero scale is read as 1, so the division below leaves samples unchanged.
        if (scale == 0) scale = 1;
        var rest = tag[(32 + sampleSize)..];

        var expected = width * height * sampleSize;
        byte[] raw;
        switch (compression)
        {
            case 0: raw = rest.ToArray(); break;
            case 1: raw = Inflate(rest.ToArray(), expected); break;
            case 2: throw new NotSupportedException("AIX frames compressed as 12-bit JPEG (compression 2) are not supported yet.");
            default: throw new FormatException($"Unknown AIX frame compression {compression}.");
        }
        // Bytes beyond expected are ignored; only the first width × height samples are read.
        if (raw.Length < expected)
            throw new FormatException($"AIX frame holds {raw.Length} bytes, {width} × {height} samples of {sampleSize} bytes need {expected}.");

        var widened = new float[width * height];
        for (var i = 0; i < widened.Length; i++)
            widened[i] = (float)(Sample(raw.AsSpan(i * sampleSize, sampleSize), sampleSize) / scale);
        return widened;
    }

    private static byte[] Inflate(byte[] compressed, int expected)
    {
        // zlib-wrapped first; raw deflate is the fallback.
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress);
            return ReadAll(zlib, expected);
        }
        catch (InvalidDataException e)
        {
            Serilog.Log.Information(e, "AIX data is not zlib-wrapped; retrying as raw deflate.");
            using var deflate = new DeflateStream(new MemoryStream(compressed), CompressionMode.Decompress);
            return ReadAll(deflate, expected);
        }
    }

    private static byte[] ReadAll(Stream stream, int expected)
    {
        // expected only presizes the buffer; the result holds whatever the stream yields, and
        // ReadFrame checks its length.
        using var output = new MemoryStream(expected);
        stream.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Size 1 is an unsigned byte, 2 a big-endian UInt16, anything else a big-endian float;
    /// ReadFrame passes only 1, 2 or 4.
    /// </summary>
    private static double Sample(ReadOnlySpan<byte> bytes, int size) => size switch
    {
        1 => bytes[0],
        2 => BinaryPrimitives.ReadUInt16BigEndian(bytes),
        _ => BinaryPrimitives.ReadSingleBigEndian(bytes)
    };

    /// <summary>
    /// The Samples2Spectrum matrix with its wavelength raster and the number of input channels
    /// it expects.
    /// </summary>
    private static (double[] matrix, double[] wavelengths, int channels) ReadSamplesToSpectrum(ReadOnlySpan<byte> tag)
    {
        // The value at byte 16 becomes the returned channel count and the matrix row width. The
        // value at byte 18 is the number of wavelengths. The value at byte 20 is passed to
        // ReadMatrix as its data type.
        var banks = BinaryPrimitives.ReadUInt16BigEndian(tag[16..]);
        var samples = BinaryPrimitives.ReadUInt16BigEndian(tag[18..]);
        var channels = BinaryPrimitives.ReadUInt16BigEndian(tag[20..]);
        // banks × samples values from byte 32, one row of banks weights per wavelength.
        var matrix = ReadMatrix(tag[32..], banks * samples, channels, "Samples2Spectrum");
        // The wavelength raster is read as Fixed16.16 and, failing that, as IEEE floats; the
        // reading whose start, step and end agree with the sample count is taken.
        foreach (var asFloat in new[]{ false, true })
        {
            var start = asFloat ? BinaryPrimitives.ReadSingleBigEndian(tag[4..]) : Fixed(tag[4..]);
            var end = asFloat ? BinaryPrimitives.ReadSingleBigEndian(tag[8..]) : Fixed(tag[8..]);
            var step = asFloat ? BinaryPrimitives.ReadSingleBigEndian(tag[12..]) : Fixed(tag[12..]);
            // With one sample only the start is tested. Otherwise, with start 400, step 10 and 31
            // samples, the raster ends at 400 + 30 × 10 = 700, so a stored end within 5 of 700
            // passes and the wavelengths run 400, 410, …, 700.
            var plausible = samples == 1 ? start is > 100 and < 20000 : step > 0 && start is > 100 and < 20000
                && Math.Abs(start + (samples - 1) * step - end) <= step / 2;
            if (plausible)
                return (matrix, Enumerable.Range(0, samples).Select(i => start + i * step).ToArray(), banks);
        }
        throw new FormatException($"Samples2Spectrum: the wavelength raster of {samples} samples reads neither as Fixed16.16 nor as float consistently.");
    }

    private static AixPhotometricInterpretation ReadPhotometricInterpretation(ReadOnlySpan<byte> tag, byte index)
    {
        // Short name at +4 (16 bytes), long name at +20 (256), banks at +276, channels at
        // +278, data type at +280, matrix at +512.
        var shortName = Encoding.ASCII.GetString(tag.Slice(4, 16)).TrimEnd('\0', ' ');
        var longName = Encoding.Latin1.GetString(tag.Slice(20, 256)).TrimEnd('\0', ' ');
        var banks = BinaryPrimitives.ReadUInt16BigEndian(tag[276..]);
        var channels = BinaryPrimitives.ReadUInt16BigEndian(tag[278..]);
        var dataType = BinaryPrimitives.ReadUInt16BigEndian(tag[280..]);
        // The matrix here is banks × channels, and the data type has its own field; index is the
        // fourth byte of the PHI code.
        var matrix = ReadMatrix(tag[512..], banks * channels, dataType, $"PhotometricInterpretation {index}");
        return new AixPhotometricInterpretation(index, shortName, longName, channels, matrix);
    }

    /// <summary>
    /// Data type 1 is float, 2 is double.
    /// </summary>
    private static double[] ReadMatrix(ReadOnlySpan<byte> data, int count, int dataType, string what)
    {
        // Example: 31 × 6 float entries need 186 × 4 = 744 bytes.
        var width = dataType switch { 1 => 4, 2 => 8, _ => throw new FormatException($"{what}: data type {dataType} is not defined (1 = float, 2 = double).") };
        if (data.Length < count * width) throw new FormatException($"{what}: the matrix needs {count * width} bytes, the tag holds {data.Length}.");
        var matrix = new double[count];
        for (var i = 0; i < count; i++)
            matrix[i] = width == 4 ? BinaryPrimitives.ReadSingleBigEndian(data[(i * 4)..]) : BinaryPrimitives.ReadDoubleBigEndian(data[(i * 8)..]);
        return matrix;
    }

    /// <summary>
    /// Signed 16.16 fixed point: a stored 19660800 reads as 300.0.
    /// </summary>
    private static double Fixed(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadInt32BigEndian(bytes) / 65536.0;

    /// <summary>
    /// Printable ASCII is kept and any other byte shows as \xHH, so codes stay readable in error
    /// messages.
    /// </summary>
    private static string Describe(byte[] code) => string.Concat(code.Select(value => value is < 32 or >= 127 ? $"\\x{value:X2}" : ((char)value).ToString()));
}
