using System.Security.Cryptography;
using System.Text.Json;
using Jalsavo.AppearanceElements.Porters.Devices.Tams;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Devices.Res;

/// <summary>
/// Compact-sensor .res surface file importer.
///
/// <para>
/// The per-algorithm result fields are named with TAMS's own <c>TamsResultIds</c>
/// catalogue, so RES measurements carry the same ids as TAMS imports.
/// </para>
///
/// <para>
/// The measurement is a group: a top <see cref="MeasurementTypes.Custom" />
/// component for the scan holding the plot as a named JSON file, and one
/// value-based component per header or result value.
/// </para>
/// </summary>
public class ResFileImporter : IImporter
{
    /// <summary>
    /// The source file name, used for the measurement id, the plot file name
    /// and as the title when the surface name is a placeholder.
    /// </summary>
    private readonly string? _fileName;

    public ResFileImporter(string? fileName = null)
    {
        _fileName = fileName;
    }

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        // The id is computed before the try block so a failed import still reports it. It is the
        // first 24 hex characters (96 bits) of the SHA-256 of the bytes, so the same file always
        // gets the same id.
        var id = "res:" + Convert.ToHexStringLower(SHA256.HashData(data))[..24];
        try
        {
            var file = ResFileReader.Read(data);
            var tuple = BuildTuple(file, id);
            return Task.FromResult(new ImportPayload
            {
                Results = [new ImportResult { MeasurementIdentifier = id, Successful = true }],
                Measurements = [tuple],
            });
        }
        catch (Exception ex)
        {
            // Failures are logged and returned rather than thrown. On failure the payload carries
            // only the result, with no measurements.
            Log.Error(ex, "RES import failed.");
            return Task.FromResult(new ImportPayload
            {
                Results =
                [
                    new ImportResult
                    {
                        MeasurementIdentifier = id,
                        Successful = false,
                        Exception = ex,
                        ErrorMessage = ex.Message,
                    },
                ],
            });
        }
    }

    /// <summary>
    /// Builds the measurement tuple from a parsed file: a group holding a
    /// <see cref="MeasurementTypes.Custom" /> component with the plot JSON and
    /// the scan metadata as value-based components.
    /// </summary>
    private MeasurementComponentMetaTuple BuildTuple(ResFile file, string sourceId)
    {
        var timestamp = file.MeasuredAt;
        var components = new List<MeasurementComponent>();

        // The TAMS measurement id for the file's surface data type.
        var resultsKey = TamsResultIds.ForMap(file.SurfaceDataType, _fileName);

        // The scan itself, carrying the plot JSON.
        components.Add(new MeasurementComponent
        {
            Type = MeasurementTypes.Custom,
            SourceIdentifier = resultsKey,
            Name = resultsKey,
            SourceTimestamp = timestamp,
            Data = new FileBinaryData
            {
                FileIdentifier = null,
                Filename = Path.GetFileNameWithoutExtension(_fileName ?? resultsKey) + ".json",
                BinaryData = PlotJson(file),
                MimeType = "application/json",
            },
        });

        // The TAMS TMS-Ref info block as value-based components.
        Add("DT0001", timestamp?.LocalDateTime);
        // A surface type or algorithm of 0 means unset, so no component is added.
        Add("RT_SURFACE", file.SurfaceType != 0 ? TamsLabels.Surface(file.SurfaceType) : null);
        Add("RT_ALGORITHM", file.Algorithm is > 0 ? TamsLabels.Algorithm(file.Algorithm.Value) : null);

        foreach (var (key, value) in file.Results)
        {
            var label = TamsResultIds.ForResult(file.Algorithm, key);
            // Result keys that have no TAMS id for this algorithm, and NaN results, produce no
            // component.
            if (label is null || double.IsNaN(value))
            {
                continue;
            }

            // Filter-type results are stored as their label. The cast truncates any fractional
            // part.
            Add(label, TamsResultIds.IsFilterType(label) ? TamsLabels.FilterType((int)value) : value);
        }

        // Vendor extras.
        Add("RES_SURFACE_NAME", IsPlaceholderName(file.SurfaceName) ? null : file.SurfaceName);
        Add("RES_DATA_TYPE", file.SurfaceDataType);
        Add("RES_HEADER_VERSION", file.HeaderVersion);
        Add("RES_PIXEL_SIZE_X", file.PixelSizeX);
        Add("RES_PIXEL_SIZE_Y", file.PixelSizeY);
        Add("RES_COLUMNS", file.Columns);
        Add("RES_LINES", file.Lines);
        // A finesse of 0 is treated as absent.
        Add("RES_FINESSE", file.Finesse == 0 ? null : file.Finesse);

        void Add(string id, object? value)
        {
            // Null and empty-string values are dropped. Numeric zeros are kept unless the caller
            // maps them to null first.
            if (value is null or "")
            {
                return;
            }

            components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.Value,
                SourceIdentifier = id,
                Name = id,
                SourceTimestamp = timestamp,
                Data = new SingleMeasurementData { Value = value },
            });
        }

        // A placeholder surface name falls back to the file name without extension. If that is
        // also missing or blank, the measurement gets no name.
        var title = IsPlaceholderName(file.SurfaceName)
            ? Path.GetFileNameWithoutExtension(_fileName)
            : file.SurfaceName;

        return new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta
            {
                SourceIdentifier = sourceId,
                SourceTimestamp = timestamp,
                Name = string.IsNullOrWhiteSpace(title) ? null : title,
                ModuleName = "RES",
            },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Group,
                SourceIdentifier = sourceId,
                SourceTimestamp = timestamp,
                Components = components,
            },
        };
    }

    /// <summary>
    /// "no_name" is matched case-insensitively, and blank names count as placeholders too.
    /// </summary>
    private static bool IsPlaceholderName(string? name) =>
        string.IsNullOrWhiteSpace(name) ||
        name.Equals("no_name", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The interactive plot JSON: dimensions, scale and the height field with
    /// its value range.
    /// </summary>
    public static byte[] PlotJson(ResFile file)
    {
        // The initial capacity assumes about 10 bytes per value plus 256 for the header fields.
        // For example, 1,000 values reserve 10,256 bytes. The stream grows past this if needed.
        using var stream = new MemoryStream(file.Values.Length * 10 + 256);
        // The writer sits in its own block so it is flushed and disposed before stream.ToArray()
        // reads the buffer. Without this the JSON could be cut short.
        using (var json = new Utf8JsonWriter(stream))
        {
            var min = double.MaxValue;
            var max = double.MinValue;

            json.WriteStartObject();
            json.WriteNumber("Columns", file.Columns);
            json.WriteNumber("Rows", file.Lines);
            json.WriteNumber("PixelSizeX", file.PixelSizeX);
            json.WriteNumber("PixelSizeY", file.PixelSizeY);
            json.WriteNumber("NumericType", (int)file.NumericType);
            json.WriteNumber("DataUnit", file.DataUnit);
            json.WriteString("SurfaceDataType", file.SurfaceDataType);
            json.WriteStartArray("HeightData");
            foreach (var value in file.Values)
            {
                if (double.IsFinite(value))
                {
                    min = Math.Min(min, value);
                    max = Math.Max(max, value);
                    // Heights are narrowed to float to keep the JSON small, while min and max keep
                    // full double precision.
                    json.WriteNumberValue((float)value);
                }
                else
                {
                    // Utf8JsonWriter rejects NaN and infinities. Writing 0 in their place keeps
                    // the array valid and its length equal to the value count, so rows and columns
                    // still line up. These placeholders do not count toward MinValue and MaxValue.
                    json.WriteNumberValue(0f);
                }
            }
            json.WriteEndArray();
            // When no value is finite, min and max keep their sentinels, so the range falls back
            // to 0..0.
            json.WriteNumber("MinValue", min == double.MaxValue ? 0 : min);
            json.WriteNumber("MaxValue", max == double.MinValue ? 0 : max);
            json.WriteEndObject();
        }

        return stream.ToArray();
    }
}
