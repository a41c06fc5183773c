// Reads and writes .res topography files.
//
// A .res file is a 256-byte header followed by the height map.
//
//   offset  0  int32   numeric type code
//   offset  4  int32   columns
//   offset  8  int32   lines
//   offset 20  int32   header version
//   offset 24  double  x pixel size
//   offset 32  double  y pixel size
//   offset 44  int32   manual scale
//   offset 48  int32   absolute minimum height value
//   offset 52  int32   absolute maximum height value
//   offset 56  double  value conversion multiplier (zero or NaN reads as 1)
//   offset 64  int32   maskable
//   offset 68  int32   palette index
//   offset 72  string  surface data type   — 16-byte Pascal string
//   offset 88  float   unit of data values
//   offset 92  string  date and time       — 16-byte Pascal string
//   offset108  string  surface name        — 64-byte Pascal string
//   offset172  int32   measurement type
//   offset176  block   the algorithm's result fields:
//                        version 3:  52 bytes of floats, 13 fields
//                        version 4+: int32 algorithm code, then 64 bytes of that algorithm's
//                                    fields (float, or int32 for the listed fields)
//   offset244  double  dynamic finesse value
//   offset252  int32   representation
//
// The height values are stored in the header's numeric type; all types but double are scaled
// by the conversion multiplier at offset 56.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Jalsavo.AppearanceElements.Porters.Devices.Res;

public static class ResFileReader
{
    /// <summary>
    /// The result block runs from 176 to 244, where the finesse double starts: 176 + 68 = 244.
    /// </summary>
    private const int HeaderSize = 256;
    private const int ResultBlockOffset = 176;
    private const int ResultBlockLength = 68;

    /// <summary>Whether the bytes have the shape of a .res file.</summary>
    public static bool LooksLikeResFile(ReadOnlySpan<byte> data)
    {
        // Anything shorter than the header cannot hold the type and dimension fields, so it is
        // rejected before reading them.
        if (data.Length < HeaderSize)
            return false;
        var type = BinaryPrimitives.ReadInt32LittleEndian(data);
        var columns = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        var lines = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
        // Enum.IsDefined is given a boxed int, so this relies on ResNumericType having int as its
        // underlying type. A different underlying type makes it throw rather than return false.
        return Enum.IsDefined(typeof(ResNumericType), type)
            && columns > 0 && lines > 0
            && HeaderSize + (long)columns * lines * ElementSize((ResNumericType)type) <= data.Length;
    }

    public static ResFile Read(byte[] data)
    {
        if (data.Length < HeaderSize)
            throw new IOException($"A .res file has a {HeaderSize}-byte header; this one has {data.Length} bytes.");

        var header = data.AsSpan(0, HeaderSize);
        var typeCode = I32(header, 0);
        if (!Enum.IsDefined(typeof(ResNumericType), typeCode))
            throw new IOException($"Unknown .res numeric type {typeCode}.");
        var type = (ResNumericType)typeCode;
        var columns = I32(header, 4);
        var lines = I32(header, 8);
        if (columns <= 0 || lines <= 0)
            throw new IOException($"Invalid .res dimensions {columns} × {lines}.");
        // The count is in long for the same overflow reason. Once the length check passes, count
        // is at most data.Length, so the later (int)count cast is exact.
        var count = (long)columns * lines;
        var required = HeaderSize + count * ElementSize(type);
        if (data.Length < required)
            throw new IOException($"The .res file is truncated: {columns} × {lines} {type} values need {required} bytes, it has {data.Length}.");

        var version = I32(header, 20);
        var conversionFactor = F64(header, 56);
        var dateAndTime = PascalString(header.Slice(92, 16));
        // Version 4 and later carry an algorithm code and that algorithm's fields, version 3 a
        // fixed set of floats. The raw block is kept as well for writing back.
        int? algorithm;
        Dictionary<string, double> results;
        // Versions below 3 have no known result layout and give an empty result set, with no
        // algorithm code.
        if (version >= 4)
        {
            (algorithm, results) = DecodeAlgorithmBlock(I32(header, ResultBlockOffset), header.Slice(ResultBlockOffset + 4, ResultBlockLength - 4));
        }
        else if (version == 3)
        {
            (algorithm, results) = (null, DecodeFloats(header.Slice(ResultBlockOffset, Version3Results.Length * 4), Version3Results));
        }
        else
        {
            (algorithm, results) = (null, []);
        }

        // ToArray copies the block, so the returned file does not alias the caller's buffer.
        return new ResFile
        {
            NumericType = type,
            Columns = columns,
            Lines = lines,
            HeaderVersion = version,
            PixelSizeX = F64(header, 24),
            PixelSizeY = F64(header, 32),
            ManualScale = I32(header, 44),
            MinValue = I32(header, 48),
            MaxValue = I32(header, 52),
            ConversionFactor = conversionFactor,
            Maskable = I32(header, 64),
            PaletteIndex = I32(header, 68),
            SurfaceDataType = PascalString(header.Slice(72, 16)),
            DataUnit = BinaryPrimitives.ReadSingleLittleEndian(header[88..]),
            DateAndTime = dateAndTime,
            MeasuredAt = ParseDate(dateAndTime),
            SurfaceName = PascalString(header.Slice(108, 64)),
            MeasurementType = I32(header, 172),
            Algorithm = algorithm,
            Results = results,
            ResultBlock = header.Slice(ResultBlockOffset, ResultBlockLength).ToArray(),
            Finesse = F64(header, 244),
            Representation = I32(header, 252),
            Values = ReadValues(data.AsSpan(HeaderSize), type, (int)count, conversionFactor),
        };
    }

    /// <summary>Serialises a .res file.</summary>
    public static byte[] Write(ResFile file)
    {
        var size = ElementSize(file.NumericType);
        // The body length follows Values.Length, not Columns × Lines. The long arithmetic keeps
        // the size from overflowing int before the allocation.
        var bytes = new byte[HeaderSize + (long)file.Values.Length * size];
        var header = bytes.AsSpan(0, HeaderSize);

        // Bytes 12 to 19, 40 to 43 and 172 to 175 outside the named fields stay zero, except where
        // ResultBlock covers 176 to 243.
        BinaryPrimitives.WriteInt32LittleEndian(header, (int)file.NumericType);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], file.Columns);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], file.Lines);
        BinaryPrimitives.WriteInt32LittleEndian(header[20..], file.HeaderVersion);
        BinaryPrimitives.WriteDoubleLittleEndian(header[24..], file.PixelSizeX);
        BinaryPrimitives.WriteDoubleLittleEndian(header[32..], file.PixelSizeY);
        BinaryPrimitives.WriteInt32LittleEndian(header[44..], file.ManualScale);
        BinaryPrimitives.WriteInt32LittleEndian(header[48..], file.MinValue);
        BinaryPrimitives.WriteInt32LittleEndian(header[52..], file.MaxValue);
        BinaryPrimitives.WriteDoubleLittleEndian(header[56..], file.ConversionFactor);
        BinaryPrimitives.WriteInt32LittleEndian(header[64..], file.Maskable);
        BinaryPrimitives.WriteInt32LittleEndian(header[68..], file.PaletteIndex);
        WritePascalString(header.Slice(72, 16), file.SurfaceDataType);
        BinaryPrimitives.WriteSingleLittleEndian(header[88..], file.DataUnit);
        WritePascalString(header.Slice(92, 16), file.DateAndTime);
        WritePascalString(header.Slice(108, 64), file.SurfaceName);
        BinaryPrimitives.WriteInt32LittleEndian(header[172..], file.MeasurementType);
        // The original result block is written back verbatim, then overlaid with the decoded fields.
        if (file.ResultBlock.Length == ResultBlockLength)
            file.ResultBlock.CopyTo(header[ResultBlockOffset..]);
        // With version 4 or later and no algorithm code, only the raw block is written. The code
        // at block offset 0 then comes from ResultBlock.
        if (file.HeaderVersion >= 4 && file.Algorithm is { } a)
        {
            BinaryPrimitives.WriteInt32LittleEndian(header[ResultBlockOffset..], a);
            // Code 2 holds only COPR, in one signed byte. Every other known algorithm uses four
            // bytes per field.
            if (AlgorithmFields(a) is { } algorithmFields)
                WriteFields(header.Slice(ResultBlockOffset + 4, ResultBlockLength - 4), algorithmFields, file.Results, a == 2);
        }
        else if (file.HeaderVersion == 3)
        {
            // Thirteen floats fill 52 bytes. Bytes 52 to 67 of the block keep whatever the raw
            // copy put there.
            WriteFields(header[ResultBlockOffset..], Version3Results, file.Results, false);
        }
        BinaryPrimitives.WriteDoubleLittleEndian(header[244..], file.Finesse);
        BinaryPrimitives.WriteInt32LittleEndian(header[252..], file.Representation);

        // This is the inverse of the read scaling. For example, with Int16 and a factor of 0.01, a
        // height of 1.234 is stored as round(123.4) = 123. Math.Round rounds halves to even, so
        // 2.5 is stored as 2.
        var scale = file.NumericType == ResNumericType.Double || file.ConversionFactor == 0 || double.IsNaN(file.ConversionFactor) ? 1 : file.ConversionFactor;
        var body = bytes.AsSpan(HeaderSize);
        for (var i = 0; i < file.Values.Length; i++)
        {
            var value = file.Values[i] / scale;
            var slot = body.Slice(i * size, size);
            switch (file.NumericType)
            {
                // The raw block is copied first so that the decoded fields overlay it. Bytes that
                // no field covers keep their read values, and so do blocks of an algorithm without
                // a field list. If ResultBlock is not exactly 68 bytes, those bytes stay zero.
                case ResNumericType.UInt8: slot[0] = (byte)Math.Round(value); break;
                // A value goes through sbyte so that negatives keep their two's-complement byte,
                // e.g. -3 is stored as 0xFD.
                case ResNumericType.Int8: slot[0] = (byte)(sbyte)Math.Round(value); break;
                case ResNumericType.Int16: BinaryPrimitives.WriteInt16LittleEndian(slot, (short)Math.Round(value)); break;
                case ResNumericType.UInt16: BinaryPrimitives.WriteUInt16LittleEndian(slot, (ushort)Math.Round(value)); break;
                case ResNumericType.Int32: BinaryPrimitives.WriteInt32LittleEndian(slot, (int)Math.Round(value)); break;
                case ResNumericType.UInt32: BinaryPrimitives.WriteUInt32LittleEndian(slot, (uint)Math.Round(value)); break;
                case ResNumericType.Single: BinaryPrimitives.WriteSingleLittleEndian(slot, (float)value); break;
                case ResNumericType.Double: BinaryPrimitives.WriteDoubleLittleEndian(slot, value); break;
            }
        }
        return bytes;
    }

    /// <summary>Bytes per height value for a type.</summary>
    public static int ElementSize(ResNumericType type) => type switch
    {
        ResNumericType.UInt8 or ResNumericType.Int8 => 1,
        ResNumericType.UInt16 or ResNumericType.Int16 => 2,
        ResNumericType.Single or ResNumericType.Int32 or ResNumericType.UInt32 => 4,
        ResNumericType.Double => 8,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    // ───────────────────────────────────────────────────────────────── the result fields

    // The results block is laid out differently for each algorithm, so decoding it needs the
    // algorithm code. DecodeAlgorithmBlock takes that code along with a span from block offset 4
    // of length 64. All decoded fields are floats except those in IntegerFields.

    // Header version 3.
    private static readonly string[] Version3Results =
        ["contrast", "sharpness", "sharpnessq", "waviness", "dimension", "ORaX", "ORaY", "ORqX", "ORqY", "OSa", "ORSM", "quality", "harmony"];

    // Clear-coat TAMS standard.
    private static readonly string[] ClearCoatTamsStandard =
        ["contrast", "sharpness", "sharpnessq", "waviness", "dimension", "quality", "harmony",
         "SD_contrast", "SD_sharpness", "SD_sharpnessq", "SD_waviness", "SD_dimension",
         "H_val_OK_delta_S_detected", "C_ref", "S_ref", "Sq_ref"];

    // Clear-coat and dull WS bands.
    private static readonly string[] WsBands =
        ["Sa_A", "Sa_B", "Sa_C", "Sa_D", "Sa_E", "Sa_LW", "Sa_SW"];

    // Clear-coat and dull optical roughness.
    private static readonly string[] OpticalRoughness =
        ["band_1_filter_type", "band_2_filter_type", "band_1_low_lim", "band_1_high_lim",
         "band_2_low_lim", "band_2_high_lim",
         "band_1_sa", "band_1_rax", "band_1_ray", "band_1_rsm",
         "band_2_sa", "band_2_rax", "band_2_ray", "band_2_rsm"];

    // Clear-coat and dull curvature and texture.
    private static readonly string[] Curvature = ["overall", "a", "b", "c", "d", "e", "lw", "sw"];

    // Dull TAMS standard.
    private static readonly string[] DullTamsStandard = ["ora", "orq", "w", "quality", "hw", "vw"];

    // Dull VW standard.
    private static readonly string[] DullVwStandard = ["wa_0p8", "wsa1to5"];

    // Dull GM standard.
    private static readonly string[] DullGmStandard =
        ["sa_app", "rax_app", "ray_app", "rsm_app", "sa_peel", "rax_peel", "ray_peel", "rsm_peel",
         "sa_band_b", "rax_band_b", "ray_band_b", "rsm_band_b",
         "sa_band_c", "rax_band_c", "ray_band_c", "rsm_band_c"];

    private static readonly HashSet<string> IntegerFields = new()
    {
        "H_val_OK_delta_S_detected", "band_1_filter_type", "band_2_filter_type",
    };

    /// <summary>Fields of the header-version-4 block for a given algorithm code.</summary>
    public static string[]? AlgorithmFields(int algorithm) => (ResAlgorithm)algorithm switch
    {
        ResAlgorithm.ClearCoatTamsStandard => ClearCoatTamsStandard,
        ResAlgorithm.ClearCoatRenault => ["COPR", "reserved1", "reserved2", "reserved3"],
        ResAlgorithm.DullVwStandard => DullVwStandard,
        ResAlgorithm.DullGmStandard => DullGmStandard,
        ResAlgorithm.ClearCoatWsBands or ResAlgorithm.DullWsBands => WsBands,
        ResAlgorithm.ClearCoatOpticalRoughness or ResAlgorithm.DullOpticalRoughness => OpticalRoughness,
        ResAlgorithm.ClearCoatCurvature or ResAlgorithm.ClearCoatTexture
            or ResAlgorithm.DullCurvature or ResAlgorithm.DullTexture => Curvature,
        ResAlgorithm.DullTamsStandard => DullTamsStandard,
        _ => null,
    };

    private static (int? Algorithm, Dictionary<string, double> Fields) DecodeAlgorithmBlock(int algorithm, ReadOnlySpan<byte> block)
    {
        var fields = new Dictionary<string, double>();
        // An unknown algorithm code is still returned, with no fields. Writing it back then
        // depends on the raw ResultBlock.
        if (AlgorithmFields(algorithm) is not { } names)
        {
            return (algorithm, fields);
        }

        if (algorithm == 2)
        {
            // Only the first byte of the 64 is read, and it is read as signed, so 0xFF gives -1.
            fields["COPR"] = (sbyte)block[0];
            return (algorithm, fields);
        }
        for (var i = 0; i < names.Length; i++)
        {
            // Integer fields are read as int32, not as float bits. Reading them as floats would
            // turn small codes like 1 into denormals near zero.
            fields[names[i]] = IntegerFields.Contains(names[i])
                ? BinaryPrimitives.ReadInt32LittleEndian(block[(i * 4)..])
                : BinaryPrimitives.ReadSingleLittleEndian(block[(i * 4)..]);
        }
        return (algorithm, fields);
    }

    /// <summary>
    /// Every field is a little-endian float at four bytes times its index, so the block must hold 4
    /// × fields.Length bytes.
    /// </summary>
    private static Dictionary<string, double> DecodeFloats(ReadOnlySpan<byte> block, string[] fields)
    {
        var result = new Dictionary<string, double>();
        for (var i = 0; i < fields.Length; i++)
        {
            result[fields[i]] = BinaryPrimitives.ReadSingleLittleEndian(block[(i * 4)..]);
        }

        return result;
    }

    // Writes the fields in order, four bytes each; a Renault block holds only COPR, as a signed
    // byte in its first byte.
    private static void WriteFields(Span<byte> block, string[] fields, IReadOnlyDictionary<string, double> results, bool renault)
    {
        // Code 2 writes only byte 0. The other 63 bytes keep what the raw copy wrote.
        if (renault)
        {
            block[0] = (byte)(sbyte)results.GetValueOrDefault("COPR");
            return;
        }
        for (var i = 0; i < fields.Length; i++)
        {
            var value = results.GetValueOrDefault(fields[i]);
            if (IntegerFields.Contains(fields[i]))
            {
                // The cast to int truncates toward zero, so 1.9 is written as 1.
                BinaryPrimitives.WriteInt32LittleEndian(block[(i * 4)..], (int)value);
            }
            else
            {
                BinaryPrimitives.WriteSingleLittleEndian(block[(i * 4)..], (float)value);
            }
        }
    }

    // ───────────────────────────────────────────────────────────────── internals

    private static double[] ReadValues(ReadOnlySpan<byte> body, ResNumericType type, int count, double conversionFactor)
    {
        // A factor of zero or NaN reads as 1, so the heights stay the stored numbers instead of
        // becoming all zero or NaN. Double values are never scaled.
        var scale = conversionFactor == 0 || double.IsNaN(conversionFactor) ? 1 : conversionFactor;
        var values = new double[count];
        for (var i = 0; i < count; i++)
            values[i] = type switch
            {
                ResNumericType.UInt8 => body[i] * scale,
                ResNumericType.Int8 => (sbyte)body[i] * scale,
                ResNumericType.Int16 => BinaryPrimitives.ReadInt16LittleEndian(body[(i * 2)..]) * scale,
                ResNumericType.UInt16 => BinaryPrimitives.ReadUInt16LittleEndian(body[(i * 2)..]) * scale,
                ResNumericType.Int32 => BinaryPrimitives.ReadInt32LittleEndian(body[(i * 4)..]) * scale,
                ResNumericType.UInt32 => BinaryPrimitives.ReadUInt32LittleEndian(body[(i * 4)..]) * scale,
                ResNumericType.Single => BinaryPrimitives.ReadSingleLittleEndian(body[(i * 4)..]) * scale,
                ResNumericType.Double => BinaryPrimitives.ReadDoubleLittleEndian(body[(i * 8)..]),
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
            };
        return values;
    }

    /// <summary>
    /// A .res string field: a Pascal string with the length in byte 0. A zero length byte gives an
    /// empty string; a length byte of at least 32, or one that does not fit the field, is read as
    /// null-terminated text from byte 0 instead.
    /// </summary>
    private static string PascalString(ReadOnlySpan<byte> field)
    {
        if (field[0] == 0)
            return "";
        // Any length byte of 32 or more is taken as text. A field that starts with the character
        // '2' (byte 50), for example, is read as plain text from byte 0. A length that reaches
        // past the field would otherwise read outside it.
        if (field[0] >= 32 || field[0] >= field.Length)
        {
            var end = field.IndexOf((byte)0);
            // With no terminator, the whole field is the text.
            return Encoding.Latin1.GetString(end < 0 ? field : field[..end]).Trim();
        }
        // Padding nulls inside the counted length are dropped before the whitespace trim.
        return Encoding.Latin1.GetString(field.Slice(1, field[0])).TrimEnd('\0').Trim();
    }

    /// <summary>
    /// Writes a value as a Pascal string, or as null-terminated text when its length would read
    /// as text, truncating to the field.
    /// </summary>
    private static void WritePascalString(Span<byte> field, string value)
    {
        // Latin-1 replaces characters outside its range with '?'.
        var text = Encoding.Latin1.GetBytes(value);
        // One byte is kept for the length, so a 16-byte field holds at most 15 characters and a
        // 64-byte field at most 63.
        var length = Math.Min(text.Length, field.Length - 1);
        // A length of 32 or more is read back as text from byte 0, so such a value is written
        // as null-terminated text.
        if (length >= 32)
        {
            text.AsSpan(0, length).CopyTo(field);
            field[length] = 0;
            return;
        }
        field[0] = (byte)length;
        text.AsSpan(0, length).CopyTo(field[1..]);
    }

    /// <summary>
    /// Parses the measurement date, trying a set of year-first patterns before a general parse.
    /// </summary>
    public static DateTimeOffset? ParseDate(string text)
    {
        var t = text.Trim();
        // An empty or blank date gives null rather than a parse failure.
        if (t.Length == 0)
            return null;
        // Exact year-first patterns come first so that digit-only stamps like 20240131 are not
        // left to the culture-dependent general parse.
        string[] patterns =
        [
            "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMdd",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd_HH-mm-ss", "yyyy-MM-dd",
        ];
        // Text without an offset is taken as local time, and the DateTimeOffset takes the local
        // zone's offset for that moment.
        if (DateTime.TryParseExact(t, patterns, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var exact))
            return new DateTimeOffset(exact);
        return DateTime.TryParse(t, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var loose) ? new DateTimeOffset(loose) : null;
    }

    private static int I32(ReadOnlySpan<byte> header, int offset) => BinaryPrimitives.ReadInt32LittleEndian(header[offset..]);
    private static double F64(ReadOnlySpan<byte> header, int offset) => BinaryPrimitives.ReadDoubleLittleEndian(header[offset..]);
}
