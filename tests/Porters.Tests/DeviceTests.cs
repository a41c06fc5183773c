/*
 * Imports one sample file per device format through format detection and checks the measurements
 * that come out. Import writes the bytes to a temporary file, reads them back and passes the bare
 * file name, the bytes and an optional sibling lookup to DeviceImporters.Detect; the detected
 * importer then parses the bytes, and every result must be successful. Most files are built as
 * text inside the test, while binary ones come from their format's writer or, for one image
 * format, are assembled byte by byte. Value reads the first component with a given source id, so
 * the checks see the raw stored object.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Jalsavo.AppearanceElements.Porters.Devices;
using Jalsavo.AppearanceElements.Porters.Devices.Res;
using Jalsavo.AppearanceElements.Porters.Devices.X3p;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter.Business;

namespace Porters.Tests;

/// <summary>Each device file goes through DeviceImporters.Detect, as the import service joins it.</summary>
public sealed class DeviceTests
{
    /// <summary>
    /// Detection sees fileName and not the temporary path, so the name and extension each test
    /// picks decide the format; sibling answers requests for neighbouring files such as images or
    /// raw data.
    /// </summary>
    private static async Task<ImportPayload> Import(string fileName, byte[] data, Func<string, byte[]?>? sibling = null, string? format = null)
    {
        var path = Path.Combine(Path.GetTempPath(), $"porters-{Guid.NewGuid():N}-{fileName}");
        await File.WriteAllBytesAsync(path, data);
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            var import = DeviceImporters.Detect(fileName, bytes, sibling);
            Assert.NotNull(import);
            // The format is optional; when given, it pins which detected format must win.
            if (format != null) Assert.Equal(format, import.Format);
            var payload = await import.Importer.ImportMeasurementsFromByteArray(bytes);
            Assert.NotEmpty(payload.Results);
            // A failed result's error message becomes the assertion message.
            Assert.All(payload.Results, result => Assert.True(result.Successful, result.ErrorMessage));
            return payload;
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Line endings become \n and no byte order mark is written, so the bytes are the same on every
    /// platform.
    /// </summary>
    private static byte[] Text(string text) => new UTF8Encoding(false).GetBytes(text.Replace("\r\n", "\n"));

    /// <summary>
    /// Returns the stored object unconverted, so an assert such as Assert.Equal(7, ...) also checks
    /// the stored type.
    /// </summary>
    private static object? Value(MeasurementComponentMetaTuple tuple, string id) =>
        ((SingleMeasurementData)tuple.Component.Components!.First(c => c.SourceIdentifier == id).Data!).Value;

    [Fact]
    public async Task Quick_report_csv_row_becomes_a_measurement()
    {
        // Semicolon separated with comma decimals: 0,05 in the mm column comes back as 50.0, and
        // 1,5 as 1.5.
        var payload = await Import("group.csv", Text("""
            Local ID;Name;Device;Serial number;Timestamp;Thickness / mm;Measurement.haze
            7;Door;QR-1;SN42;2026-03-04T05:06:07Z;0,05;1,5
            """), format: "Quick Report");

        var tuple = Assert.Single(payload.Measurements);
        // The source id joins the serial number with a compact form of the timestamp.
        Assert.Equal("qr:SN42:20260304T050607000", tuple.Meta.SourceIdentifier);
        Assert.Equal(50.0, Value(tuple, "QR_THICKNESS"));
        Assert.Equal(1.5, Value(tuple, "QR_HAZE"));
    }

    [Fact]
    public async Task Quick_report_job_measurements_are_imported()
    {
        // The curve's points are listed with 500 before 400.
        var payload = await Import("job.qrj", Text("""
            { "project": "Line 3", "measurements": [
              { "name": "Hood", "serialNumber": "SN1", "timestamp": "2026-01-02T03:04:05Z",
                "values": { "gloss60": 88.5, "state": "Measurement.overflow" },
                "curves": [ { "key": "spectrum nm", "points": [[500, 0.4], [400, 0.3]] } ] } ] }
            """), format: "Quick Report job");

        var tuple = Assert.Single(payload.Measurements);
        Assert.Equal("Line 3", tuple.Meta.Project);
        Assert.Equal(88.5, Value(tuple, "QR_GLOSS60"));
        // The state text Measurement.overflow is shortened to Overflow.
        Assert.Equal("Overflow", Value(tuple, "QR_STATE"));
        // The wavelengths come back sorted: 400, then 500.
        Assert.Equal(new List<double> { 400, 500 }, Value(tuple, "SPECTRUM_WAVELENGTHS"));
    }

    [Fact]
    public async Task Optimap_results_row_becomes_a_measurement()
    {
        // The header names 8 columns but the row has 15 values; the 7 after Meas_id are read as
        // results.
        var payload = await Import("results.csv", Text("""
            Serial_number,Date,Surface,ALGO,Project,Batch,Count,Meas_id
            S1,2026/01/02-03:04:05,Reflective,CC_TAMS_STD,P,B,1,7,10,20,30,40,50,60,70
            """), format: "Optimap");

        var tuple = Assert.Single(payload.Measurements);
        // The first result value, 10, is stored as Flt0001.
        Assert.Equal(10.0, Value(tuple, "Flt0001"));
        // Meas_id is kept as an integer, since a boxed 7.0 would not equal 7.
        Assert.Equal(7, Value(tuple, "RT_MEAS_ID"));
        // The name is built from Batch and Count.
        Assert.Equal("B #1", tuple.Meta.Name);
    }

    [Fact]
    public async Task Optimap_dull_tams_row_keeps_its_four_whole_number_values()
    {
        // With this algorithm only four values follow Meas_id.
        var payload = await Import("results.csv", Text("""
            Serial_number,Date,Surface,ALGO,Project,Batch,Count,Meas_id
            S1,2026/01/02-03:04:05,Dull,DULL_TAMS_STD,P,B,1,7,10,20,30,40
            """), format: "Optimap");

        var tuple = Assert.Single(payload.Measurements);
        // Here the four values map to other fields: the first, 10, to Flt0035 and the last, 40, to
        // Flt0006.
        Assert.Equal(10.0, Value(tuple, "Flt0035"));
        Assert.Equal(40.0, Value(tuple, "Flt0006"));
        // This row yields no region fields.
        Assert.DoesNotContain(tuple.Component.Components!, c => c.SourceIdentifier == "RT_ROI_X_START");
    }

    [Fact]
    public async Task Tams_instrument_row_becomes_a_measurement()
    {
        // Extra is a column the known header does not have.
        var payload = await Import("tams.csv", Text("""
            TAMS_serial_Number,Date_time,Surface_type,Algo_type,Batch,Count,Abs,contrast,waviness,SD_warning,TAMS_orientation,Surface_orientation,UCID,Car_serial_number,Extra
            T123,2026-07-10-09-54-50,CC,CC_TAMS_STD,B1,7,0,12.5,3.25,0,H,V,U1,CAR9,x
            """), format: "TAMS");

        var tuple = Assert.Single(payload.Measurements);
        // The source id joins the serial number, Count and the raw date text.
        Assert.Equal("tams:T123:7:2026-07-10-09-54-50", tuple.Meta.SourceIdentifier);
        Assert.Equal(12.5, Value(tuple, "Flt0001"));
        Assert.Equal(3.25, Value(tuple, "Flt0004"));
        // The unknown column is kept as a pair of text fields: its header in Str0004 and its value
        // in Str0005.
        Assert.Equal("CAR9", Value(tuple, "Str0002"));
        Assert.Equal("Extra", Value(tuple, "Str0004"));
        Assert.Equal("x", Value(tuple, "Str0005"));
    }

    [Fact]
    public async Task Idtx_lab_row_becomes_a_measurement_with_its_image()
    {
        var image = new byte[] { 1, 2, 3 };
        // The image is handed out only for Images/12.tiff, built from the Image number column with
        // the platform's separator; any other request gets null.
        var payload = await Import("idtx.csv", Text("""
            Batch Name;Instrument SN;Date;Time;H;S_H1;C_V3;T3;Image number
            Run7.csv;ID-5;13/04/2025;10:11:12;1.25;80;90;91;12
            """), name => name == Path.Combine("Images", "12.tiff") ? image : null, "IDTX");

        var tuple = Assert.Single(payload.Measurements);
        // The batch is the Batch Name with its .csv extension dropped.
        Assert.Equal("Run7", tuple.Meta.Batch);
        // The H column is stored under a fixed id instead of a named one.
        Assert.Equal(1.25, Value(tuple, "69acafcf-8699-463d-af41-06c8d802a737"));
        // The image bytes end up in the last component.
        Assert.Equal(image, ((FileBinaryData)tuple.Component.Components!.Last().Data!).BinaryData);
    }

    [Fact]
    public async Task Res_height_map_becomes_a_measurement()
    {
        // ResFileReader.Write produces the bytes, so this test relies on the writer and the
        // importer agreeing.
        var data = ResFileReader.Write(new ResFile
        {
            NumericType = ResNumericType.Double,
            Columns = 3,
            Lines = 2,
            HeaderVersion = 4,
            PixelSizeX = 0.01,
            PixelSizeY = 0.02,
            SurfaceDataType = "Altitude",
            SurfaceName = "Door panel",
            MeasurementType = 1,
            Algorithm = 1,
            Results = new Dictionary<string, double> { ["contrast"] = 4.5 },
            Values = [1, 2, 3, 4, 5, 6],
        });

        var tuple = Assert.Single((await Import("scan.res", data, format: "RES")).Measurements);

        Assert.Equal("Door panel", Value(tuple, "RES_SURFACE_NAME"));
        Assert.Equal(3, Value(tuple, "RES_COLUMNS"));
        // The contrast result 4.5 becomes Flt0001 and is compared as a double to 5 places.
        Assert.Equal(4.5, Convert.ToDouble(Value(tuple, "Flt0001"), CultureInfo.InvariantCulture), 5);
    }

    [Fact]
    public async Task Res_text_and_fractional_values_are_stored_as_values()
    {
        // A minimal file: one value, a surface name and an x pixel size.
        var data = ResFileReader.Write(new ResFile { NumericType = ResNumericType.Double, Columns = 1, Lines = 1, PixelSizeX = 0.01, SurfaceName = "Door panel", Values = [1] });

        var tuple = Assert.Single((await Import("scan.res", data, format: "RES")).Measurements);

        // Both the text and the fractional number are stored with the Value type.
        Assert.Equal(MeasurementTypes.Value, tuple.Component.Components!.Single(c => c.SourceIdentifier == "RES_SURFACE_NAME").Type);
        Assert.Equal(MeasurementTypes.Value, tuple.Component.Components!.Single(c => c.SourceIdentifier == "RES_PIXEL_SIZE_X").Type);
    }

    [Fact]
    public void Res_file_without_a_conversion_factor_keeps_its_heights_when_written_back()
    {
        // Int16 heights with a NaN conversion factor; writing and reading back must return 1, 2, 3
        // unchanged.
        var file = new ResFile { NumericType = ResNumericType.Int16, Columns = 3, Lines = 1, ConversionFactor = double.NaN, Values = [1, 2, 3] };

        Assert.Equal(file.Values, ResFileReader.Read(ResFileReader.Write(file)).Values);
    }

    [Fact]
    public async Task X3p_surface_becomes_a_measurement()
    {
        // A 3 by 2 grid of heights in metres, with incremental x and y axes.
        var data = X3pReader.Write(new X3pFile
        {
            FeatureType = X3pFeatureType.Surface,
            X = X3pAxis.Incremental(1e-6),
            Y = X3pAxis.Incremental(2e-6),
            Z = X3pAxis.AbsoluteAxis(X3pDataType.Float64),
            SizeX = 3,
            SizeY = 2,
            Date = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
            Serial = "X-1",
            Heights = [1e-6, 2e-6, 3e-6, 4e-6, 5e-6, 6e-6],
        });

        var tuple = Assert.Single((await Import("surface.x3p", data, format: "X3P")).Measurements);

        // The file's date reaches the measurement's source timestamp.
        Assert.Equal(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), tuple.Meta.SourceTimestamp);
        Assert.NotEmpty(tuple.Component.Components!);
    }

    [Fact]
    public async Task Envi_reflectance_cube_becomes_a_measurement()
    {
        // A header for 4 by 4 samples in 3 bands, with no header offset and the wavelengths 450,
        // 550 and 650.
        var header = Text("""
            ENVI
            samples = 4
            lines = 4
            bands = 3
            header offset = 0
            data type = 4
            interleave = bsq
            byte order = 0
            wavelength = {450, 550, 650}
            """);
        // 4 * 4 * 3 samples of 4 bytes each, every one written as a little-endian 0.5f.
        var cube = new byte[4 * 4 * 3 * 4];
        for (var i = 0; i < cube.Length; i += 4) BinaryPrimitives.WriteSingleLittleEndian(cube.AsSpan(i), 0.5f);

        // The data is asked for as cube.raw next to cube.hdr, and the measurement is named cube,
        // the file name without its extension.
        var payload = await Import("cube.hdr", header, name => name == "cube.raw" ? cube : null, "ENVI hyperspectral");

        Assert.NotEmpty(payload.Measurements);
        Assert.Equal("cube", payload.Measurements[0].Meta.Name);
    }

    [Fact]
    public async Task Aix_multispectral_image_becomes_a_measurement()
    {
        // A 2 by 2 image in 3 channels, written as a tagged container: a 64-byte head, then a
        // 20-byte directory entry per tag, then the tag bodies in order.
        const int width = 2, height = 2, channels = 3;
        var tags = new List<(string Code, byte[] Body)>();
        for (var c = 0; c < channels; c++)
        {
            // Each frame has a 32-byte header, a byte at offset 32 and one byte per pixel, and the
            // pixel bytes are all set to 100.
            var frame = new byte[32 + 1 + width * height];
            frame[5] = 1;                     // one byte a sample, uncompressed
            frame[32] = 200;                  // scale: 200 reads as 1.0
            Array.Fill(frame, (byte)100, 33, width * height);
            // The tag code is F, R, a zero byte and the channel index as a character.
            tags.Add(($"FR\0{(char)c}", frame));
        }
        // 32 header bytes followed by a channels by channels matrix of 4-byte floats.
        var s2sp = new byte[32 + channels * channels * 4];
        // 450, 650 and 100 each go into the upper 16 bits of their big-endian word.
        BinaryPrimitives.WriteInt32BigEndian(s2sp.AsSpan(4), 450 << 16);
        BinaryPrimitives.WriteInt32BigEndian(s2sp.AsSpan(8), 650 << 16);
        BinaryPrimitives.WriteInt32BigEndian(s2sp.AsSpan(12), 100 << 16);
        BinaryPrimitives.WriteUInt16BigEndian(s2sp.AsSpan(16), channels);
        BinaryPrimitives.WriteUInt16BigEndian(s2sp.AsSpan(18), channels);
        BinaryPrimitives.WriteUInt16BigEndian(s2sp.AsSpan(20), 1);
        // Only the diagonal entries (c, c) are set to 1, giving an identity matrix.
        for (var c = 0; c < channels; c++) BinaryPrimitives.WriteSingleBigEndian(s2sp.AsSpan(32 + (c * channels + c) * 4), 1f);
        tags.Add(("S2SP", s2sp));
        var comment = new byte[260];
        // The text starts at offset 4 because bytes 0 to 3 of every body are overwritten with the
        // tag code below.
        Encoding.Latin1.GetBytes("Scanned on the bench").CopyTo(comment, 4);
        tags.Add(("CMT0", comment));

        using var file = new MemoryStream();
        // Room for the 64-byte head plus one 20-byte entry for each of the 5 tags, 164 bytes in
        // all.
        var head = new byte[64 + tags.Count * 20];
        "AIX 0100"u8.CopyTo(head);
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(12), channels);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(16), width);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(20), height);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(60), (uint)tags.Count);
        // The first body starts right after the head, at byte 164, and each later body follows the
        // one before it.
        var offset = head.Length;
        for (var i = 0; i < tags.Count; i++)
        {
            var code = Encoding.Latin1.GetBytes(tags[i].Code);
            // The code goes into the first four bytes of the body and into the entry, followed in
            // the entry by the body's offset and length as 64-bit big-endian numbers.
            code.CopyTo(tags[i].Body, 0);
            code.CopyTo(head, 64 + i * 20);
            BinaryPrimitives.WriteUInt64BigEndian(head.AsSpan(64 + i * 20 + 4), (ulong)offset);
            BinaryPrimitives.WriteUInt64BigEndian(head.AsSpan(64 + i * 20 + 12), (ulong)tags[i].Body.Length);
            offset += tags[i].Body.Length;
        }
        file.Write(head);
        foreach (var (_, body) in tags) file.Write(body);

        var payload = await Import("image.aix", file.ToArray(), format: "AIX multispectral");

        Assert.NotEmpty(payload.Measurements);
        // The comment tag's text comes through as the measurement's comments.
        Assert.Equal("Scanned on the bench", payload.Measurements[0].Meta.Comments);
    }

    [Fact]
    public async Task Two_column_spectrometer_text_becomes_a_measurement()
    {
        // 60 tab-separated lines: wavelengths from 400 to 695 nm in 5 nm steps, each with a rising
        // count.
        var text = string.Join("\n", Enumerable.Range(0, 60).Select(i => $"{400 + 5 * i}\t{1000 + i}"));

        var tuple = Assert.Single((await Import("spectrum.txt", Text(text), format: "Two-column spectrum")).Measurements);

        // The name is the file name without its extension.
        Assert.Equal("spectrum", tuple.Meta.Name);
        // All 60 wavelengths are kept.
        Assert.Equal(60, ((IList<double>)Value(tuple, "SPECTRUM_WAVELENGTHS")!).Count);
    }
}
