/*
 * Turns the bytes of an X3P file into one measurement tuple. X3pReader parses the bytes, then
 * BuildTuple picks a layout from the feature type and the list flag. Every metadata field becomes
 * a simple child component through the local Fact helper. Grid surfaces are stored as a JSON
 * document built by PlotJson, while profiles and point sets are stored as value lists. Lengths
 * come from the reader in metres and are stored as millimetres for positions and micrometres for
 * heights.
 */
using System.Globalization;
using System.Text.Json;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter;
using Jalsavo.Sdk.Porter.Business;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Devices.X3p;

/// <summary>
/// Imports X3P surface files as plain measurement components with inline data.
/// Surfaces are rendered straight into a JSON data component in the viewer's
/// format.
/// </summary>
public class X3pImporter : IImporter
{
    /// <summary>
    /// Heights are scaled by this factor, so a height of 2.5e-6 m is stored as 2.5 µm.
    /// </summary>
    private const double MetresToMicrometres = 1e6;
    /// <summary>
    /// Lateral positions and pixel sizes are scaled by this factor instead.
    /// </summary>
    private const double MetresToMillimetres = 1e3;

    /// <summary>
    /// May be null; then the surface JSON is named surface.json and the measurement meta has no
    /// name.
    /// </summary>
    private readonly string _fileName;

    public X3pImporter(string fileName = null)
    {
        _fileName = fileName;
    }

    public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
    {
        // The identifier is the first 24 hex digits of the SHA-256 of the bytes, so the same file
        // always gets the same identifier. It is computed before the try so that both success and
        // failure results carry it, which also means an exception from hashing is not caught here.
        var identifier = "x3p:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data)).Substring(0, 24);
        try
        {
            var file = X3pReader.Read(data);
            var tuple = BuildTuple(file, identifier);
            return Task.FromResult(new ImportPayload
            {
                Results = [new ImportResult { MeasurementIdentifier = identifier, Successful = true }],
                Measurements = [tuple],
            });
        }
        catch (Exception e)
        {
            // Any failure while reading or building is logged and returned as an unsuccessful
            // result carrying the exception, with no measurements, rather than as a faulted task.
            Log.Error(e, "X3P import failed.");
            return Task.FromResult(new ImportPayload
            {
                Results = [new ImportResult { MeasurementIdentifier = identifier, Successful = false, Exception = e, ErrorMessage = e.Message }],
            });
        }
    }

    /// <summary>
    /// Builds the complex component for one file; sourceId becomes the identifier of both the meta
    /// and the outer component.
    /// </summary>
    private MeasurementComponentMetaTuple BuildTuple(X3pFile file, string sourceId)
    {
        var timestamp = file.Date;
        var components = new List<MeasurementComponent>();
        // Counts NaN over all heights. The grid and profile branches replace this with a count
        // over just the data they keep, so only the point branch reports this value.
        var invalid = file.Heights.Count(double.IsNaN);

        // There are three layouts: a regular grid surface, a regular profile, and everything else
        // (point clouds and any list-form data), which is stored as coordinate lists.
        if (file.FeatureType == X3pFeatureType.Surface && !file.IsList)
        {
            var columns = (int)file.SizeX;
            var rows = (int)file.SizeY;
            // Trims the height array to exactly columns × rows values, e.g. 4 × 3 takes the first
            // 12; AsSpan throws if fewer exist, which ends in a failed result.
            var heights = file.Heights.AsSpan(0, columns * rows).ToArray();
            var (pixelX, pixelY) = PixelSize(file);

            components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.Data,
                SourceIdentifier = X3pMetricIds.Surface,
                Name = X3pMetricIds.Surface,
                SourceTimestamp = timestamp,
                Data = new FileBinaryData
                {
                    FileIdentifier = null,
                    Filename = $"{Path.GetFileNameWithoutExtension(_fileName ?? "surface")}.json",
                    BinaryData = PlotJson(columns, rows, heights, pixelX, pixelY),
                    MimeType = "application/json",
                },
            });
            Fact(X3pMetricIds.PixelSizeX, pixelX);
            Fact(X3pMetricIds.PixelSizeY, pixelY);
            Fact(X3pMetricIds.Columns, columns);
            Fact(X3pMetricIds.Rows, rows);
            // A single-layer file yields null here, which Fact drops, so the layer count appears
            // only when it is above one.
            Fact(X3pMetricIds.Layers, file.SizeZ > 1 ? file.SizeZ : null);
            invalid = heights.Count(double.IsNaN);
        }
        else if (file.FeatureType == X3pFeatureType.Profile && !file.IsList)
        {
            var count = (int)file.SizeX;
            // On an absolute axis with no value array, Coordinate returns NaN, which the filter
            // below removes.
            var positions = Enumerable.Range(0, count).Select(i => Coordinate(file.X, file.XValues, i) * MetresToMillimetres).ToList();
            var heights = file.Heights.Take(count).ToList();
            // Keeps an index only if its height is a number and its position is finite, so the
            // height and position lists stay aligned; the dropped indices are counted as invalid.
            var indices = Enumerable.Range(0, count).Where(i => !double.IsNaN(heights[i]) && double.IsFinite(positions[i])).ToList();
            Fact(X3pMetricIds.Profile, indices.Select(i => heights[i] * MetresToMicrometres).ToList());
            Fact(X3pMetricIds.ProfileX, indices.Select(i => positions[i]).ToList());
            // No step is reported for an absolute axis. If the increment is null the product is
            // null too, and Fact skips it.
            Fact(X3pMetricIds.PixelSizeX, file.X.Absolute ? null : file.X.Increment * MetresToMillimetres);
            Fact(X3pMetricIds.Columns, count);
            invalid = count - indices.Count;
        }
        else
        {
            var indices = Enumerable.Range(0, file.Heights.Length).Where(i => !double.IsNaN(file.Heights[i])).ToList();
            // Grid sizes are floored at 1 so the modulo and division below never divide by zero.
            var columns = (int)Math.Max(1, file.SizeX);
            var rows = (int)Math.Max(1, file.SizeY);
            // For grid data, index i maps to column i % columns and row i / columns % rows, e.g.
            // with 4 columns and 3 rows, i = 9 gives column 1, row 2. List data uses i as the X
            // index and index 0, which is the offset, for Y on incremental axes.
            double X(int i) => (file.X.Absolute ? file.XValues[i] : Coordinate(file.X, null, file.IsList ? i : i % columns)) * MetresToMillimetres;
            double Y(int i) => (file.Y.Absolute ? file.YValues[i] : Coordinate(file.Y, null, file.IsList ? 0 : i / columns % rows)) * MetresToMillimetres;
            Fact(X3pMetricIds.PointsX, indices.Select(X).ToList());
            Fact(X3pMetricIds.PointsY, indices.Select(Y).ToList());
            Fact(X3pMetricIds.PointsZ, indices.Select(i => file.Heights[i] * MetresToMicrometres).ToList());
        }

        // Converted to the machine's local time before storage.
        Fact(X3pMetricIds.Date, timestamp?.LocalDateTime);
        Fact(X3pMetricIds.Serial, file.Serial);
        // Any feature type other than profile and point cloud is labelled SUR.
        Fact(X3pMetricIds.FeatureType, file.FeatureType switch
        {
            X3pFeatureType.Profile => "PRF",
            X3pFeatureType.PointCloud => "PCL",
            _ => "SUR",
        });
        Fact(X3pMetricIds.Manufacturer, file.Manufacturer);
        Fact(X3pMetricIds.Model, file.Model);
        Fact(X3pMetricIds.Version, file.Version);
        Fact(X3pMetricIds.Creator, file.Creator);
        Fact(X3pMetricIds.CalibrationDate, file.CalibrationDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Fact(X3pMetricIds.ProbingType, file.ProbingType);
        Fact(X3pMetricIds.ProbingIdentification, file.ProbingIdentification);
        Fact(X3pMetricIds.Comment, file.Comment);
        Fact(X3pMetricIds.PointCount, file.PointCount);
        Fact(X3pMetricIds.InvalidPoints, invalid);
        Fact(X3pMetricIds.ZDataType, file.Z.DataType?.ToString());
        var rotation = file.Rotation;
        // The rotation is stored only when it differs from the identity, as space-separated values
        // in round-trip format so they parse back exactly.
        Fact(X3pMetricIds.Rotation, rotation is not null && !IsIdentity(rotation) ? string.Join(" ", rotation.Select(value => value.ToString("R", CultureInfo.InvariantCulture))) : null);
        Fact(X3pMetricIds.ChecksumOk, file.ChecksumsValid);
        Fact(X3pMetricIds.VendorSpecificId, file.VendorSpecificId);

        return new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta
            {
                SourceIdentifier = sourceId,
                SourceTimestamp = timestamp,
                Name = _fileName is null ? null : Path.GetFileNameWithoutExtension(_fileName),
                Comments = file.Comment,
                ModuleName = "X3P",
                ModuleIdentifier = file.Serial,
            },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Complex,
                SourceIdentifier = sourceId,
                SourceTimestamp = timestamp,
                Components = components,
            },
        };

        // Adds one simple component per value, stamped with the file's timestamp. Null values and
        // empty strings are skipped, so absent metadata leaves no component.
        void Fact(string id, object value)
        {
            if (value is null or "") return;
            components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.Simple,
                SourceIdentifier = id,
                Name = id,
                SourceTimestamp = timestamp,
                Data = new SingleMeasurementData { Value = value },
            });
        }
    }

    /// <summary>
    /// The Y step compares the first entries of the first and last rows, (rows − 1) × columns
    /// apart, so absolute values are read as row-major.
    /// </summary>
    private static (double x, double y) PixelSize(X3pFile file)
    {
        var columns = (int)file.SizeX;
        var rows = (int)file.SizeY;
        return (AxisStep(file.X, file.XValues, 0, columns - 1, columns - 1), AxisStep(file.Y, file.YValues, 0, (rows - 1) * columns, rows - 1));
    }

    /// <summary>
    /// Returns the spacing between neighbouring samples in millimetres. Incremental axes use the
    /// increment, or 1 when it is missing. Absolute axes average the span over the number of steps,
    /// e.g. 0 to 4e-6 m over 4 steps gives 0.001 mm. Missing values, fewer than one step or a
    /// non-finite result all give 0.
    /// </summary>
    internal static double AxisStep(X3pAxis axis, double[] values, int first, int last, int steps)
    {
        if (!axis.Absolute) return (axis.Increment ?? 1) * MetresToMillimetres;
        if (values is null || steps < 1) return 0;
        var value = Math.Abs(values[last] - values[first]) / steps * MetresToMillimetres;
        return double.IsFinite(value) ? value : 0;
    }

    private static double Coordinate(X3pAxis axis, double[] values, int index)
    {
        // The incremental coordinate in metres is offset plus index times increment, e.g. offset
        // 0.001, increment 2e-6 and index 3 give 0.001006.
        if (!axis.Absolute) return axis.Offset + index * (axis.Increment ?? 1);
        if (values is null) return double.NaN;
        return values[index];
    }

    /// <summary>
    /// For a 3×3 matrix stored row-major as nine values, i % 4 == 0 picks the diagonal at 0, 4 and
    /// 8. Every entry must lie within 1e-12 of its identity value.
    /// </summary>
    private static bool IsIdentity(double[] rotation)
        => rotation.Select((value, i) => Math.Abs(value - (i % 4 == 0 ? 1 : 0))).All(delta => delta < 1e-12);

    /// <summary>
    /// Surface in the viewer's JSON form: grid geometry beside the height
    /// array, heights in micrometres (data unit 10⁻⁶ m).
    /// </summary>
    public static byte[] PlotJson(int columns, int rows, double[] heightsMetres, double pixelSizeXmm, double pixelSizeYmm)
    {
        // The initial capacity allows about ten bytes per height plus room for the header fields.
        using var stream = new MemoryStream(heightsMetres.Length * 10 + 256);
        // The writer is disposed in its own block so it flushes into the stream before ToArray
        // reads it.
        using (var writer = new Utf8JsonWriter(stream))
        {
            var minimum = double.MaxValue;
            var maximum = double.MinValue;
            writer.WriteStartObject();
            writer.WriteNumber("Columns", columns);
            writer.WriteNumber("Rows", rows);
            writer.WriteNumber("PixelSizeX", pixelSizeXmm);
            writer.WriteNumber("PixelSizeY", pixelSizeYmm);
            writer.WriteNumber("DataUnit", 1e-6);
            writer.WriteString("SurfaceDataType", "Altitude");
            writer.WriteStartArray("HeightData");
            foreach (var value in heightsMetres)
            {
                // Heights are written as float. NaN and infinities become 0 and are left out of
                // the min/max range.
                var height = value * MetresToMicrometres;
                if (double.IsFinite(height))
                {
                    minimum = Math.Min(minimum, height);
                    maximum = Math.Max(maximum, height);
                    writer.WriteNumberValue((float)height);
                }
                else writer.WriteNumberValue(0f);
            }
            writer.WriteEndArray();
            // If no height is finite, the sentinels remain, so the range is written as 0 to 0.
            writer.WriteNumber("MinValue", minimum == double.MaxValue ? 0 : minimum);
            writer.WriteNumber("MaxValue", maximum == double.MinValue ? 0 : maximum);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }
}
