/*
 * Imports a hyperspectral ENVI capture as one measurement from the bytes of a header, a reference
 * header or a dataset manifest. Entry first swaps a dark or white reference for its capture. Open
 * then finds the header, its data file and the references through the sibling resolver, and
 * OpenHeader builds a reflectance cube, directly for floating point data or from raw counts with
 * dark and white cubes. BuildTuples merges the capture's metadata with header fields and passes
 * cube and description to SpectralImageTuples. Any failure is logged and returned as an
 * unsuccessful result rather than thrown.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// Reads a hyperspectral ENVI cube, either a finished reflectance file, a raw capture with
/// its dark and white references, or a dataset's manifest naming them, and turns it into
/// the model's reflectance spectrum image.
/// </summary>
public sealed class HyperspectralImporter : IImporter
{
    private string _fileName;
    /// <summary>
    /// Called with a name relative to the opened file; a null return is treated everywhere as the
    /// file not being there.
    /// </summary>
    private Func<string, byte[]> _resolveSibling;

    public const int GridSize = 4;

    public HyperspectralImporter(string fileName, Func<string, byte[]> resolveSibling)
    {
        _fileName = fileName;
        _resolveSibling = resolveSibling;
    }

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        // An id is first taken from the bytes as given, so a failure inside Entry still reports
        // one. Once Entry may have swapped in the capture, the id is recomputed from the capture's
        // bytes.
        var id = SourceId(data);
        try
        {
            var (name, bytes) = Entry(Path.GetFileName(_fileName), data);
            id = SourceId(bytes);

            var source = Open(name, bytes);
            var tuples = BuildTuples(source, id);

            return Task.FromResult(new ImportPayload
            {
                Results = new[] { new ImportResult { MeasurementIdentifier = id, Successful = true } },
                Measurements = tuples,
            });
        }
        catch (Exception error)
        {
            // The task completes in both branches. An exception becomes a failed ImportResult that
            // carries the exception and its message, with no measurements.
            Log.Error(error, "ENVI hyperspectral import failed.");
            return Task.FromResult(new ImportPayload
            {
                Results = new[]
                {
                    new ImportResult
                    {
                        MeasurementIdentifier = id,
                        Successful = false,
                        Exception = error,
                        ErrorMessage = error.Message,
                    },
                },
            });
        }
    }

    /// <summary>
    /// An identifier taken from a digest of the bytes, the same for the same data.
    /// </summary>
    private static string SourceId(byte[] data) =>
        $"hsi:{Convert.ToHexStringLower(SHA256.HashData(data))[..24]}";

    /// <summary>
    /// Reference files are what a capture leaves beside itself, saved on their own but
    /// not a measurement. Opening one hands over the capture it belongs to instead.
    /// </summary>
    private static readonly string[] ReferencePrefixes = { "DARKREF_", "WHITEREF_" };

    private (string Name, byte[] Data) Entry(string name, byte[] data)
    {
        var prefix = ReferencePrefixes.FirstOrDefault(candidate =>
            name.StartsWith(candidate, StringComparison.OrdinalIgnoreCase));
        // A manifest is passed through unchanged even when its name starts with a reference
        // prefix.
        if (prefix is null || SpecimDataset.LooksLikeManifest(data))
            return (name, data);

        // "DARKREF_scan.hdr" leads to "scan.hdr", read from beside the reference; that name and
        // its bytes then stand in for the opened file.
        var captureName = name[prefix.Length..];
        var capture = Sibling(captureName);
        if (capture is null)
            throw new InvalidDataException(
                $"{name} is a {(prefix == "DARKREF_" ? "dark" : "white")} reference, not a measurement, and the capture {captureName} it belongs to is not next to it. Open {captureName} or the dataset's manifest.xml.");

        return (captureName, capture);
    }

    /// <summary>Extensions a cube's data file may carry across the ENVI family.</summary>
    private static readonly string[] DataExtensions = [".raw", ".dat", ".img", ".bil", ".bsq", ".bip", ""];

    private sealed record Source(
        ReflectanceCube Cube,
        EnviHeader Header,
        IReadOnlyDictionary<string, string> Metadata,
        string Name);

    private Source Open(string name, byte[] data)
    {
        if (SpecimDataset.LooksLikeManifest(data))
        {
            var dataset = SpecimDataset.ParseManifest(data);

            var capture = dataset.Capture("hdr");
            // The manifest's metadata file is parsed only when it is named and can be read;
            // otherwise the metadata is empty.
            var metadata = dataset.Metadata is { } path && Sibling(path) is { } bytes
                ? SpecimDataset.ParseMetadata(bytes)
                : new Dictionary<string, string>();

            // The capture is used only if its header can actually be read. Otherwise a reflectance
            // header named by the manifest is tried, without references.
            if (capture is not null && Sibling(capture) is not null)
                return OpenHeader(capture, metadata, dataset.Find("darkref", "hdr"), dataset.Find("whiteref", "hdr"));

            // A reflectance capture written without its references.
            if (dataset.Find("reflectance", "hdr") is { } reflectance)
                return OpenHeader(reflectance, metadata, null, null);

            throw new FileNotFoundException("The dataset's manifest names no capture or reflectance header that could be read.");
        }

        // For a plain header its own bytes are passed in so they are not resolved again, and
        // references are looked for by name, for example "DARKREF_scan.hdr" for "scan.hdr".
        return OpenHeader(name, new Dictionary<string, string>(), $"DARKREF_{name}", $"WHITEREF_{name}", headerData: data);
    }

    private Source OpenHeader(string headerPath, IReadOnlyDictionary<string, string> metadata, string? darkPath, string? whitePath, byte[]? headerData = null)
    {
        var header = EnviHeader.Parse(
            headerData ?? Sibling(headerPath) ?? throw new FileNotFoundException($"{headerPath} could not be read."));
        // DataFor finds the data file beside the header. For integer data the dark reference is
        // loaded first; if it is missing, the white one is never loaded and the error below is
        // raised.
        var raw = new EnviCube(header, DataFor(headerPath, header));
        var name = Path.GetFileNameWithoutExtension(headerPath);

        // Floating point data already is reflectance, integer data is raw counts and needs
        // the dark and white references.
        var cube = header.DataType is 4 or 5
            ? ReflectanceCube.FromReflectance(raw)
            : Reference(darkPath) is { } dark && Reference(whitePath) is { } white
                ? ReflectanceCube.FromRaw(raw, dark, white)
                : throw new InvalidDataException($"{name} holds raw counts, and no DARKREF_/WHITEREF_ reference was found next to it to compute reflectance.");

        return new Source(cube, header, metadata, name);
    }

    /// <summary>
    /// Returns null for no path or an unreadable header. A header that reads but does not parse, or
    /// whose data file is missing, throws instead.
    /// </summary>
    private EnviCube? Reference(string? headerPath)
    {
        if (headerPath is null || Sibling(headerPath) is not { } bytes)
            return null;

        var header = EnviHeader.Parse(bytes);
        return new EnviCube(header, DataFor(headerPath, header));
    }

    private byte[] DataFor(string headerPath, EnviHeader header)
    {
        // ChangeExtension with null strips the extension, so "scan.hdr" gives "scan", and then
        // "scan.raw", "scan.dat" and so on are tried in order, ending with the bare stem. The
        // first candidate at least ExpectedDataLength long is used, and shorter ones are passed
        // over.
        var stem = Path.ChangeExtension(headerPath, null);
        foreach (var extension in DataExtensions)
            if (Sibling(stem + extension) is { } bytes && bytes.Length >= header.ExpectedDataLength)
                return bytes;

        throw new FileNotFoundException(
            $"No data file of {header.ExpectedDataLength} bytes was found next to {Path.GetFileName(headerPath)} (.raw, .dat, .img).");
    }

    /// <summary>
    /// Names may use forward slashes, they are resolved with the platform's separator.
    /// </summary>
    private byte[]? Sibling(string relative) => _resolveSibling?.Invoke(relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Returns true only when the metadata angle, trimmed, is exactly "-90"; any other stated angle
    /// returns false even when the sensor type would match. Without that field, the header's sensor
    /// type decides.
    /// </summary>
    private static bool TurnClockwise(Source source)
    {
        // The angle the capture's metadata states wins where it is given.
        if (source.Metadata.GetValueOrDefault("datacube angle") is { } reported)
            return reported.Trim() == "-90";

        // Otherwise a Specim iQ's cube is turned clockwise.
        return source.Header.SensorType?.Contains("SPECIM IQ", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static IReadOnlyList<MeasurementComponentMetaTuple> BuildTuples(Source source, string sourceId)
    {
        var metadata = source.Metadata;
        // The serial falls back from "serial no" to "sensor id" to the header's "sensorid", and
        // the integration time falls back from the metadata to the header's "tint".
        var header = source.Header;

        // What the capture's metadata states wins over the cube's own header.
        var info = new SpectralImageInfo(
            Name: source.Name,
            Timestamp: Timestamp(header, metadata),
            Serial: metadata.GetValueOrDefault("serial no") ?? metadata.GetValueOrDefault("sensor id") ?? header["sensorid"],
            Sensor: (metadata.GetValueOrDefault("sensor type") ?? header.SensorType)?.Trim(),
            Firmware: metadata.GetValueOrDefault("firmware"),
            RecordingMode: metadata.GetValueOrDefault("application"),
            IntegrationTime: Number(metadata.GetValueOrDefault("integration time") ?? header["tint"]),
            TurnClockwise: TurnClockwise(source),
            ReflectanceSource: source.Cube.Computed ? "computed from raw, dark and white reference" : "reflectance file");

        return SpectralImageTuples.Build(source.Cube, info, sourceId);
    }

    /// <summary>
    /// Null or unparseable text gives null, not 0. The invariant culture is used, so a decimal
    /// point is expected.
    /// </summary>
    private static double? Number(string? text) => double.TryParse(
        text?.Trim(),
        System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture,
        out var number)
            ? number
            : null;

    /// <summary>
    /// Three sources are tried in order: the metadata "datetime" with its own offset, then the
    /// metadata "date" and "time" in UTC, then the header's "acquisition date" and "start time" in
    /// UTC. Returns null when none yields a date.
    /// </summary>
    internal static DateTimeOffset? Timestamp(EnviHeader header, IReadOnlyDictionary<string, string> metadata)
    {
        // The capture writes the offset without a colon, which the format expects.
        if (metadata.GetValueOrDefault("datetime") is { } captured
            && DateTimeOffset.TryParseExact(
                Regex.Replace(captured.Trim(), @"([+-]\d{2})(\d{2})$", "$1:$2"),
                "dd MMM yyyy HH:mm:ss zzz",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var moment))
            return moment;

        // Otherwise a UTC date and time.
        if (metadata.GetValueOrDefault("date") is { } utcDate
            && DateTime.TryParseExact(utcDate.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var utc))
        {
            // A missing or unparseable time leaves midnight, and the result is always UTC.
            var time = metadata.GetValueOrDefault("time") is { } utcTime
                && TimeSpan.TryParse(utcTime.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var timeOfDay)
                    ? timeOfDay
                    : TimeSpan.Zero;
            return new DateTimeOffset(utc + time, TimeSpan.Zero);
        }

        var acquired = header["acquisition date"];
        if (acquired is null)
            return null;

        // Only the text after the last colon is read as the date, so a label before it is dropped.
        // A value without a colon is used whole and may be in any of the four formats.
        var day = acquired.Contains(':') ? acquired[(acquired.LastIndexOf(':') + 1)..].Trim() : acquired.Trim();
        string[] formats = ["yyyy-MM-dd", "dd-MM-yyyy", "dd.MM.yyyy", "yyyy/MM/dd"];
        if (!DateTime.TryParseExact(day, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
            return null;

        var started = header["start time"];
        // The start time likewise drops everything up to its first colon, so "UTC TIME: 10:15:30"
        // gives "10:15:30". A value with no colon is kept whole because IndexOf returns -1, and a
        // missing or unparseable time leaves midnight.
        var startTime = started is not null
            && TimeSpan.TryParse(started[(started.IndexOf(':') + 1)..].Trim(),
                System.Globalization.CultureInfo.InvariantCulture, out var span)
                ? span
                : TimeSpan.Zero;

        // The header states no offset, the time is taken as UTC.
        return new DateTimeOffset(date + startTime, TimeSpan.Zero);
    }
}
