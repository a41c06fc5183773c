/*
 * Converts X3P surface files, which are zip archives, to and from an X3pFile and back again. Read
 * takes main.xml from the archive and parses its axes, dimensions and metadata. It then decodes
 * the point data from a binary entry or an inline DataList into one column of doubles per absolute
 * axis, masks invalid points to NaN, and collects MD5 mismatches as warnings. Write runs the same
 * steps in reverse: it encodes the columns, builds an optional validity mask, generates main.xml
 * with checksums of both, and zips everything with an md5sum-style checksum file for main.xml.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Serilog;
using Jalsavo.AppearanceElements.Porters;
namespace Jalsavo.AppearanceElements.Porters.Devices.X3p;
/// <summary>
/// Reads and writes X3P (ISO 5436-2) surface exchange files: a zip holding
/// main.xml and bindata/data.bin.
/// Files that state no md5checksum are accepted; files that state one are
/// verified, and a mismatch is a warning rather than a failure.
/// </summary>
public static class X3pReader
{
    private const string MainXml = "main.xml";
    private const string DataPath = "bindata/data.bin";
    private const string ValidPath = "bindata/valid.bin";
    private const string ChecksumPath = "md5checksum.hex";
    /// <summary>
    /// Upper bound on the bytes read from main.xml; ReadEntry also uses it as the buffer cap, so a
    /// larger declared entry is cut to this size.
    /// </summary>
    private const long MaxXmlBytes = 512L * 1024 * 1024;

    /// <summary>
    /// The XML namespace every ISO5436_2 element lives in.
    /// </summary>
    public static readonly XNamespace Namespace = "http://www.opengps.eu/2008/ISO5436_2";

    /// <summary>
    /// Cheap test: an X3P file is a zip that holds main.xml.
    /// Only the central directory is read.
    /// Suitable for answering "can this device port read this file".
    /// </summary>
    public static bool LooksLikeX3p(byte[] data)
    {
        // A zip starts with the local header signature "PK"; checking it first avoids building a
        // ZipArchive for unrelated data.
        if (data is null
            || data.Length < 2
            || data[0] != (byte)'P'
            || data[1] != (byte)'K')
        {
            return false;
        }
        try
        {
            // Only InvalidDataException is caught. Other exceptions thrown while opening the
            // archive reach the caller.
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            return Entry(zip, MainXml) is not null;
        }
        catch (InvalidDataException ex)
        {
            Log.Information(ex, "File is not an X3P archive (invalid zip).");
            return false;
        }
    }

    /// <summary>
    /// Throws IOException for structural problems such as missing records, bad XML, unknown types
    /// or truncated data. Checksum mismatches only set ChecksumsValid to false and add a message to
    /// Warnings.
    /// </summary>
    public static X3pFile Read(byte[] data)
    {
        using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
        var xmlBytes = ReadEntry(
            Entry(zip, MainXml) ?? throw new IOException("The X3P archive has no main.xml."),
            MaxXmlBytes);

        var warnings = new List<string>();
        // Stays true when no checksum is stated, because Verify returns true for an absent value;
        // only a stated, differing checksum clears it.
        bool checksumsValid = true;

        XElement root;
        try
        {
            root = XDocument.Load(new MemoryStream(xmlBytes)).Root
                ?? throw new IOException("main.xml is empty.");
        }
        catch (XmlException ex)
        {
            throw new IOException("main.xml is not valid XML.", ex);
        }

        // The older ISO5436 root name is accepted as well.
        if (root.Name.LocalName is not ("ISO5436_2" or "ISO5436"))
        {
            throw new IOException($"main.xml root is {root.Name.LocalName}, not ISO5436_2.");
        }

        var r1 = Child(root, "Record1")
            ?? throw new IOException("main.xml has no Record1.");
        var r3 = Child(root, "Record3")
            ?? throw new IOException("main.xml has no Record3.");
        var r2 = Child(root, "Record2");
        var r4 = Child(root, "Record4");

        // Trimmed and upper-cased, so " sur " reads as Surface. A missing FeatureType reaches the
        // discard arm with null and throws.
        var featureType = Text(r1, "FeatureType")?.Trim().ToUpperInvariant() switch
        {
            "SUR" => X3pFeatureType.Surface,
            "PRF" => X3pFeatureType.Profile,
            "PCL" => X3pFeatureType.PointCloud,
            var other => throw new IOException($"Unknown X3P FeatureType {other}."),
        };

        var axes = Child(r1, "Axes") ?? throw new IOException("Record1 has no Axes.");
        var x = Axis(Child(axes, "CX"), "CX");
        var y = Axis(Child(axes, "CY"), "CY");
        var z = Axis(Child(axes, "CZ"), "CZ");
        // Later code takes the last decoded column as the heights and calls DataType! on every
        // absolute axis, so z must pass this check.
        if (!z.Absolute || z.DataType is null)
        {
            throw new IOException("The X3P z axis must be absolute with a data type.");
        }

        // Any r element that is missing or unparseable becomes 0, so the result always has nine
        // entries.
        double[]? rotation = Child(axes, "Rotation") is { } rot
            ? new[] { "r11", "r12", "r13", "r21", "r22", "r23", "r31", "r32", "r33" }
                .Select(name => Number(rot, name) ?? 0).ToArray()
            : null;

        long sizeX;
        long sizeY = 1, sizeZ = 1;
        bool isList = false;
        if (Child(r3, "MatrixDimension") is { } matrix)
        {
            // A missing SizeX defaults to 0, which the point-count check below rejects. Missing
            // SizeY and SizeZ default to 1.
            sizeX = (long)(Number(matrix, "SizeX") ?? 0);
            sizeY = (long)(Number(matrix, "SizeY") ?? 1);
            sizeZ = (long)(Number(matrix, "SizeZ") ?? 1);
        }
        else if (Number(r3, "ListDimension") is { } listDim)
        {
            sizeX = (long)listDim;
            isList = true;
        }
        else
        {
            throw new IOException("Record3 has neither MatrixDimension nor ListDimension.");
        }
        // The matrix product uses checked arithmetic, so an overflowing product throws
        // OverflowException rather than IOException. Example: 3 × 2 × 1 gives 6 points.
        long pointCount0 = isList ? sizeX : checked(sizeX * sizeY * sizeZ);
        // The count must fit an int because every column is a double array indexed by point.
        if (pointCount0 <= 0 || pointCount0 > int.MaxValue)
        {
            throw new IOException($"Unsupported X3P point count {pointCount0}.");
        }
        int pointCount = (int)pointCount0;

        double[][] columns;
        // Absolute axes are kept in x, y, z order, and z is always among them, so heights are
        // always the last column.
        var absolute = new[] { x, y, z }.Where(axis => axis.Absolute).ToArray();
        if (Child(r3, "DataLink") is { } dataLink)
        {
            var path = Text(dataLink, "PointDataLink") ?? DataPath;
            var entry = Entry(zip, path)
                ?? throw new IOException($"The X3P archive has no {path}.");
            // Bytes per interleaved point record. Example: Int32 x and Float64 z give 4 + 8 = 12
            // bytes, so 6 points need 72 bytes.
            int recordBytes = absolute.Sum(axis => Size(axis.DataType!.Value));
            // The read is capped at the size the points need, so the MD5 below covers at most that
            // many bytes of the entry.
            var pointData = ReadEntry(entry, (long)recordBytes * pointCount);
            checksumsValid &= Verify(pointData, Text(dataLink, "MD5ChecksumPointData"), path, warnings);

            columns = ReadBinary(pointData, absolute, pointCount);
            if (Text(dataLink, "ValidPointsLink") is { } validPath)
            {
                var validEntry = Entry(zip, validPath)
                    ?? throw new IOException($"The X3P archive has no {validPath}.");
                // One bit per point rounded up to whole bytes: 6 points need (6 + 7) / 8 = 1 byte,
                // and 9 points need 2.
                var valid = ReadEntry(validEntry, (pointCount + 7L) / 8);
                checksumsValid &= Verify(valid, Text(dataLink, "MD5ChecksumValidPoints"), validPath, warnings);
                // Runs after ReadBinary so the mask overwrites decoded values with NaN.
                ApplyMask(valid, columns, pointCount);
            }
        }
        else if (Child(r3, "DataList") is { } dataList)
        {
            // Receives all three axes and picks out the absolute ones itself, in the same order as
            // the binary path.
            columns = ReadList(dataList, [x, y, z], pointCount);
        }
        else
        {
            throw new IOException("Record3 has neither DataLink nor DataList.");
        }
        // Runs after masking and for both data sources, so every invalid point ends as NaN in all
        // columns.
        InvalidateNonFinite(columns, pointCount);

        // Record4 is optional. When it names a file that the archive does not hold, the check is
        // skipped without a warning.
        if (r4 is not null && Text(r4, "ChecksumFile") is { } checksumPath
            && Entry(zip, checksumPath) is { } checksumEntry)
        {
            // A md5 file in the format md5sum writes: 32 hex digits, two
            // spaces and a name.
            var text = Encoding.ASCII.GetString(ReadEntry(checksumEntry, 4096)).Trim();
            // Only the first token is used. The '*' separator covers the binary-mode form, where
            // the name follows an asterisk.
            var expected = text.Split([' ', '\t', '*'])[0];
            // The hash is taken over the exact bytes of main.xml as read, not over re-serialised
            // XML.
            checksumsValid &= Verify(xmlBytes, expected, MainXml, warnings);
        }

        int index = 0;
        // The index advances only past absolute axes, so it mirrors the column order built from
        // the absolute axes above.
        var xValues = x.Absolute ? columns[index++] : null;
        var yValues = y.Absolute ? columns[index++] : null;
        var heights = columns[index]; // z is last in the arrays

        var instrument = r2 is null ? null : Child(r2, "Instrument");
        var probing = r2 is null ? null : Child(r2, "ProbingSystem");

        // Revision falls back to an empty string. Optional Record2 texts go through Clean and
        // Date, so blank or unparseable values become null.
        return new X3pFile
        {
            Revision = Text(r1, "Revision")?.Trim() ?? "",
            FeatureType = featureType,
            X = x, Y = y, Z = z,
            Rotation = rotation,
            SizeX = sizeX, SizeY = sizeY, SizeZ = sizeZ,
            IsList = isList,
            Date = Date(r2 is null ? null : Text(r2, "Date")),
            Creator = Clean(r2 is null ? null : Text(r2, "Creator")),
            Manufacturer = Clean(instrument is null ? null : Text(instrument, "Manufacturer")),
            Model = Clean(instrument is null ? null : Text(instrument, "Model")),
            Serial = Clean(instrument is null ? null : Text(instrument, "Serial")),
            Version = Clean(instrument is null ? null : Text(instrument, "Version")),
            CalibrationDate = Date(r2 is null ? null : Text(r2, "CalibrationDate")),
            ProbingType = Clean(probing is null ? null : Text(probing, "Type")),
            ProbingIdentification = Clean(probing is null ? null : Text(probing, "Identification")),
            Comment = Clean(r2 is null ? null : Text(r2, "Comment")),
            VendorSpecificId = Clean(Text(root, "VendorSpecificID")),
            Heights = heights,
            XValues = xValues,
            YValues = yValues,
            ChecksumsValid = checksumsValid,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Packs the file into an X3P zip: main.xml, the binary point data, a
    /// valid-point mask when integer heights hold NaN, and an md5 checksum
    /// of main.xml.
    /// </summary>
    public static byte[] Write(X3pFile file)
    {
        // Checked conversion: a point count beyond int range throws OverflowException before any
        // arrays are allocated.
        int points = checked((int)file.PointCount);
        if (file.Heights.Length != points)
        {
            throw new ArgumentException(
                $"{file.Heights.Length} heights for {points} points.");
        }

        // Columns follow the reader's order (x, y, then z), each only when its axis is absolute,
        // so a written file decodes back into the same columns.
        var columns = new List<(X3pAxis Axis, double[] Values)>();
        if (file.X.Absolute)
        {
            columns.Add((file.X, file.XValues
                ?? throw new ArgumentException("Absolute x axis without x values.")));
        }
        if (file.Y.Absolute)
        {
            columns.Add((file.Y, file.YValues
                ?? throw new ArgumentException("Absolute y axis without y values.")));
        }
        columns.Add((file.Z, file.Heights));

        var data = WriteBinary(columns, points);

        // Valid.bin marks the points that are not NaN. It is written only
        // for integer heights that have one.
        byte[]? valid = null;
        // Float heights store NaN directly, but integer types cannot hold it. WriteBinary writes 0
        // for NaN there, and this mask tells readers those points are invalid.
        if (file.Z.DataType is X3pDataType.Int16 or X3pDataType.Int32
            && file.Heights.Any(double.IsNaN))
        {
            valid = new byte[(points + 7) / 8];
            for (int i = 0; i < points; i++)
            {
                if (!double.IsNaN(file.Heights[i]))
                {
                    // Least significant bit first: point 10 sets bit 2 of byte 1. This matches
                    // what ApplyMask tests.
                    valid[i >> 3] |= (byte)(1 << (i & 7));
                }
            }
        }

        // The checksums in main.xml are computed from these final data and mask arrays, so they
        // match the zip entries below.
        var mainXml = MainXmlBytes(file, data, valid);

        using var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal writes
        // the central directory, so it must finish before ToArray.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, MainXml, mainXml);
            Add(zip, DataPath, data);
            if (valid is not null)
            {
                Add(zip, ValidPath, valid);
            }
            // The md5sum-style line (hash, two spaces, name) is the format the reader's Record4
            // parsing splits.
            Add(zip, ChecksumPath, Encoding.ASCII.GetBytes(Md5(mainXml) + "  " + MainXml + "\n"));
        }
        return output.ToArray();
    }

    private static byte[] MainXmlBytes(X3pFile file, byte[] pointData, byte[]? mask)
    {
        var inv = CultureInfo.InvariantCulture;
        // Child elements are created without a namespace; only the root below carries one.
        static XElement E(string name, params object[] content) => new(name, content);

        // Incremental axes get no DataType, and Increment is omitted when null. The "R" format
        // keeps doubles round-trippable under the invariant culture.
        XElement AxisElement(string name, X3pAxis axis) => E(name,
            E("AxisType", axis.Absolute ? "A" : "I"),
            axis.Absolute ? E("DataType", axis.DataType switch
            {
                X3pDataType.Int16 => "I",
                X3pDataType.Int32 => "L",
                X3pDataType.Float32 => "F",
                _ => "D",
            }) : null,
            axis.Increment is { } inc ? E("Increment", inc.ToString("R", inv)) : null,
            E("Offset", axis.Offset.ToString("R", inv)));

        var axes = E("Axes", AxisElement("CX", file.X), AxisElement("CY", file.Y), AxisElement("CZ", file.Z));
        // A rotation is written only when it has exactly nine entries; any other length is dropped
        // silently.
        if (file.Rotation is { Length: 9 } rotation)
        {
            string[] names = ["r11", "r12", "r13", "r21", "r22", "r23", "r31", "r32", "r33"];
            axes.Add(E("Rotation",
                names.Select((n, i) => E(n, rotation[i].ToString("R", inv)))));
        }

        // Without a stored date the current time is used, and CalibrationDate falls back to that
        // same value.
        var date = file.Date ?? DateTimeOffset.Now;
        var record2 = E("Record2",
            E("Date", date.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", inv)),
            file.Creator is { Length: > 0 } creator ? E("Creator", creator) : null,
            E("Instrument",
                E("Manufacturer", file.Manufacturer ?? "unknown"),
                E("Model", file.Model ?? "unknown"),
                E("Serial", file.Serial ?? "unknown"),
                E("Version", file.Version ?? "unknown")),
            E("CalibrationDate", (file.CalibrationDate ?? date).ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", inv)),
            E("ProbingSystem",
                E("Type", file.ProbingType ?? "NonContacting"),
                E("Identification", file.ProbingIdentification ?? "unknown")),
            file.Comment is { Length: > 0 } comment ? E("Comment", comment) : null);

        // data.bin always, valid.bin when a mask was made.
        var dataLink = E("DataLink",
            E("PointDataLink", DataPath),
            E("MD5ChecksumPointData", Md5(pointData)));
        if (mask is not null)
        {
            dataLink.Add(E("ValidPointsLink", ValidPath), E("MD5ChecksumValidPoints", Md5(mask)));
        }
        // The list form writes only SizeX, which the reader treats as the point count.
        var record3 = file.IsList
            ? E("Record3", E("ListDimension", file.SizeX), dataLink)
            : E("Record3",
                E("MatrixDimension",
                    E("SizeX", file.SizeX),
                    E("SizeY", file.SizeY),
                    E("SizeZ", file.SizeZ)),
                dataLink);

        var record1 = E("Record1",
            E("Revision", file.Revision),
            E("FeatureType", file.FeatureType switch
            {
                X3pFeatureType.Profile => "PRF",
                X3pFeatureType.PointCloud => "PCL",
                _ => "SUR",
            }),
            axes);

        // Record4 always names md5checksum.hex, and Write always adds that entry.
        var document = new XElement(Namespace + "ISO5436_2",
            new XAttribute(XNamespace.Xmlns + "p", Namespace),
            new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
            new XAttribute(XName.Get("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance"),
                "http://www.opengps.eu/2008/ISO5436_2 http://www.opengps.eu/2008/ISO5436_2/ISO5436_2.xsd"),
            record1,
            record2,
            record3,
            E("Record4", E("ChecksumFile", ChecksumPath)),
            file.VendorSpecificId is { Length: > 0 } vendor
                ? E("VendorSpecificID", vendor) : null);

        using var stream = new MemoryStream();
        // UTF-8 without a byte-order mark. The writer is disposed before ToArray so every buffered
        // byte is flushed to the stream.
        using (var writer = XmlWriter.Create(stream,
                   new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
        {
            new XDocument(new XDeclaration("1.0", "UTF-8", null), document).Save(writer);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Decodes interleaved little-endian point records into one column per axis. Integer values are
    /// scaled by Increment (default 1) and shifted by Offset; float values are only shifted.
    /// Example: Int16 raw 250 with increment 1e-6 and offset 0.001 gives 0.00125.
    /// </summary>
    private static double[][] ReadBinary(byte[] bytes, X3pAxis[] axes, int points)
    {
        int recordBytes = axes.Sum(axis => Size(axis.DataType!.Value));
        // Checking the total up front means the span reads below cannot run past the buffer. Extra
        // trailing bytes are ignored.
        if ((long)recordBytes * points > bytes.Length)
        {
            throw new IOException(
                $"The X3P point data is truncated: {points} points need " +
                $"{(long)recordBytes * points} bytes, it has {bytes.Length}.");
        }
        var columns = axes.Select(_ => new double[points]).ToArray();
        var span = bytes.AsSpan();
        int offset = 0;
        for (int i = 0; i < points; i++)
        {
            for (int a = 0; a < axes.Length; a++)
            {
                var axis = axes[a];
                columns[a][i] = axis.DataType switch
                {
                    X3pDataType.Int16 => axis.Offset
                        + BinaryPrimitives.ReadInt16LittleEndian(span[offset..]) * (axis.Increment ?? 1),
                    X3pDataType.Int32 => axis.Offset
                        + BinaryPrimitives.ReadInt32LittleEndian(span[offset..]) * (axis.Increment ?? 1),
                    X3pDataType.Float32 => axis.Offset
                        + BinaryPrimitives.ReadSingleLittleEndian(span[offset..]),
                    _ => axis.Offset + BinaryPrimitives.ReadDoubleLittleEndian(span[offset..]),
                };
                offset += Size(axis.DataType!.Value);
            }
        }
        return columns;
    }

    /// <summary>
    /// Inverse of ReadBinary: stored integer = round((v − Offset) / Increment), so 0.00125 with
    /// offset 0.001 and increment 1e-6 writes 250. Floats store v − Offset.
    /// </summary>
    private static byte[] WriteBinary(
        List<(X3pAxis Axis, double[] Values)> columns, int points)
    {
        int recordBytes = columns.Sum(column => Size(column.Axis.DataType!.Value));
        var bytes = new byte[(long)recordBytes * points];
        var span = bytes.AsSpan();
        int offset = 0;
        for (int i = 0; i < points; i++)
        {
            foreach (var (axis, values) in columns)
            {
                double v = values[i];
                double stored = (v - axis.Offset) / (axis.Increment ?? 1);
                switch (axis.DataType!.Value)
                {
                    case X3pDataType.Int16:
                        // NaN is written as 0; the valid.bin mask built in Write carries the
                        // invalidity instead.
                        BinaryPrimitives.WriteInt16LittleEndian(span[offset..],
                            double.IsNaN(v) ? (short)0 : (short)Math.Round(stored));
                        break;
                    case X3pDataType.Int32:
                        BinaryPrimitives.WriteInt32LittleEndian(span[offset..],
                            double.IsNaN(v) ? 0 : (int)Math.Round(stored));
                        break;
                    case X3pDataType.Float32:
                        BinaryPrimitives.WriteSingleLittleEndian(span[offset..],
                            (float)(v - axis.Offset));
                        break;
                    default:
                        BinaryPrimitives.WriteDoubleLittleEndian(span[offset..], v - axis.Offset);
                        break;
                }
                offset += Size(axis.DataType.Value);
            }
        }
        return bytes;
    }

    /// <summary>
    /// Sets every coordinate of a point to NaN when any of them is not finite.
    /// </summary>
    private static void InvalidateNonFinite(double[][] columns, int points)
    {
        // A point is invalid when any of its coordinates is NaN or
        // infinite; a partially-broken point is not half-usable.
        for (int i = 0; i < points; i++)
        {
            // Infinite values are caught here as well as NaN, so an overflowed float also
            // invalidates the whole point.
            if (columns.Any(column => !double.IsFinite(column[i])))
            {
                foreach (var column in columns)
                {
                    column[i] = double.NaN;
                }
            }
        }
    }

    /// <summary>
    /// valid.bin marks valid points with one bit per point, least
    /// significant bit first; a zero bit or a missing byte invalidates the
    /// point in every column.
    /// </summary>
    private static void ApplyMask(byte[] mask, double[][] columns, int points)
    {
        for (int i = 0; i < points; i++)
        {
            // Point 10 tests bit 2 of byte 1. A mask shorter than the point count leaves the
            // remaining points invalid.
            bool valid = (i >> 3) < mask.Length && ((mask[i >> 3] >> (i & 7)) & 1) == 1;
            if (!valid)
            {
                foreach (var column in columns)
                {
                    column[i] = double.NaN;
                }
            }
        }
    }

    /// <summary>
    /// Each Datum holds semicolon-separated values that are parsed with the invariant culture.
    /// Columns start as NaN so an empty Datum stays invalid. Integer axes scale by Increment before
    /// adding Offset; float axes only add Offset.
    /// </summary>
    private static double[][] ReadList(XElement list, X3pAxis[] xyz, int points)
    {
        var datums = list.Elements().Where(element => element.Name.LocalName == "Datum").ToArray();
        if (datums.Length != points)
        {
            throw new IOException(
                $"The DataList has {datums.Length} Datum elements; Record3 declares {points} points.");
        }
        // Indices (0 = x, 1 = y, 2 = z) of the absolute axes. Example: only z absolute gives [2].
        var absolute = Enumerable.Range(0, 3).Where(index => xyz[index].Absolute).ToArray();
        var axes = absolute.Select(index => xyz[index]).ToArray();
        var columns = axes.Select(_ => Enumerable.Repeat(double.NaN, points).ToArray()).ToArray();
        for (int i = 0; i < datums.Length; i++)
        {
            if (i >= points)
            {
                break;
            }
            var text = datums[i].Value.Trim();
            if (text.Length == 0)
            {
                continue; // an empty Datum is a NaN line
            }
            var values = text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A datum with three or more values while fewer axes are
            // absolute is read by the position of each absolute axis.
            bool allThree = values.Length >= 3 && axes.Length < 3;
            for (int a = 0; a < axes.Length; a++)
            {
                // With only z absolute, "1;2;3" reads values[2] = 3, while a single value "5"
                // reads values[0].
                int valueIndex = allThree ? absolute[a] : a;
                if (valueIndex >= values.Length)
                {
                    throw new IOException(
                        $"Datum {i} has {values.Length} values, {axes.Length} expected.");
                }
                // double.Parse throws FormatException, not IOException, on a value that does not
                // parse.
                var value = double.Parse(values[valueIndex], NumberStyles.Float,
                    CultureInfo.InvariantCulture);
                columns[a][i] = axes[a].DataType is X3pDataType.Int16 or X3pDataType.Int32
                    ? axes[a].Offset + value * (axes[a].Increment ?? 1)
                    : axes[a].Offset + value;
            }
        }
        return columns;
    }

    /// <summary>
    /// Only "A" marks an axis absolute; any other or missing AxisType counts as incremental. A data
    /// type is required for absolute axes, optional for others, and rejected when unknown.
    /// </summary>
    private static X3pAxis Axis(XElement? element, string name)
    {
        if (element is null)
        {
            throw new IOException("Record1 has no " + name + " axis.");
        }
        var type = Text(element, "AxisType")?.Trim();
        var absolute = type == "A";
        X3pDataType? dataType = Text(element, "DataType")?.Trim() switch
        {
            "I" => X3pDataType.Int16,
            "L" => X3pDataType.Int32,
            "F" => X3pDataType.Float32,
            "D" => X3pDataType.Float64,
            var other when absolute && (other is null or "") =>
                throw new IOException("Absolute axis " + name + " has no data type."),
            var other when other is null or "" => null,
            var other => throw new IOException($"Unknown X3P data type {other} on {name}."),
        };
        // Increment stays null when absent; readers and writers then treat it as 1. Offset
        // defaults to 0.
        double? increment = Number(element, "Increment");
        double offset = Number(element, "Offset") ?? 0;
        return new X3pAxis(absolute, dataType, increment, offset);
    }

    /// <summary>
    /// The comparison trims the stated value and ignores case, so upper-case hex from other tools
    /// still matches the lower-case output of Md5.
    /// </summary>
    private static bool Verify(byte[] content, string? expected, string name, List<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(expected))
        {
            return true;
        }
        string actual = Md5(content);
        if (actual.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        warnings.Add($"MD5 of {name} is {actual}, the file states {expected.Trim()}.");
        return false;
    }

    /// <summary>
    /// Bytes per stored value: I = 2, L and F = 4, D = 8.
    /// </summary>
    private static int Size(X3pDataType type) => type switch
    {
        X3pDataType.Int16 => 2,
        X3pDataType.Int32 or X3pDataType.Float32 => 4,
        _ => 8,
    };

    /// <summary>
    /// Returns the first match by local name, so any namespace prefix is ignored.
    /// </summary>
    private static XElement? Child(XElement parent, string name)
        => parent.Elements().FirstOrDefault(element => element.Name.LocalName == name);

    private static string? Text(XElement parent, string name) => Child(parent, name)?.Value;

    /// <summary>
    /// Null for both a missing element and unparseable text, so callers' ?? defaults cover both
    /// cases.
    /// </summary>
    private static double? Number(XElement parent, string name)
    {
        var text = Text(parent, name);
        return text is not null
            && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    /// <summary>
    /// Times without an offset are taken as local time because of AssumeLocal.
    /// </summary>
    private static DateTimeOffset? Date(string? text)
    {
        return text is not null
            && DateTimeOffset.TryParse(text.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var v)
            ? v
            : null;
    }

    /// <summary>
    /// Whitespace-only metadata becomes null, so the writer's defaults and Length checks apply to
    /// it.
    /// </summary>
    private static string? Clean(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static ZipArchiveEntry? Entry(ZipArchive zip, string path)
    {
        // Tolerates backslashes, a leading slash, a differing case and a
        // folder around the entry.
        var normalised = path.Replace('\\', '/').TrimStart('/');
        // An exact match is tried first, so a root-level entry wins over one nested in a folder.
        // The "/" prefix on the suffix test stops "xmain.xml" from matching "main.xml".
        return zip.Entries.FirstOrDefault(entry =>
                   entry.FullName.Replace('\\', '/').Equals(normalised, StringComparison.OrdinalIgnoreCase))
               ?? zip.Entries.FirstOrDefault(entry =>
                   entry.FullName.Replace('\\', '/').EndsWith("/" + normalised, StringComparison.OrdinalIgnoreCase));
    }

    private static byte[] ReadEntry(ZipArchiveEntry entry, long maxBytes)
    {
        // The cap itself, not the entry size, is checked, so a point count whose byte total
        // exceeds the largest array fails here before the entry is opened.
        if (maxBytes > Array.MaxLength)
        {
            throw new IOException(
                $"{entry.FullName} would need {maxBytes} bytes; that is more than this reader supports.");
        }
        using var stream = entry.Open();
        // The buffer is sized by the smaller of the cap and the entry's declared length, with
        // negative lengths treated as 0. Example: a 4096 cap on a 50-byte entry gives a 50-byte
        // buffer.
        var buffer = new byte[Math.Min(maxBytes, Math.Max(0, entry.Length))];
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0)
            {
                break;
            }
            read += n;
        }
        // If the stream ends early, only the bytes actually read are returned, and size checks
        // such as ReadBinary's then apply to them.
        return read == buffer.Length ? buffer : buffer[..read];
    }

    private static void Add(ZipArchive zip, string path, byte[] content)
    {
        // The entry stream is disposed before the next CreateEntry, because a ZipArchive in Create
        // mode allows only one open entry stream at a time.
        using var stream = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
        stream.Write(content);
    }

    /// <summary>
    /// Lower-case hex of the 16-byte MD5 hash, which is 32 characters, as written into main.xml and
    /// md5checksum.hex.
    /// </summary>
    public static string Md5(byte[] content) => Convert.ToHexStringLower(MD5.HashData(content));
}
