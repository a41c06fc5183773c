using System.Globalization;
using System.Text.Json;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Zalralix.Helpers;

namespace Zalralix.Services.Gloss;

/// <summary>
/// Reads the gloss and topography values of a measurement: the 3D plot JSON (stored as a file under the
/// plot's metric id, or inline as the metric's value), the device gloss in GU and the centre-of-mass pixel.
/// </summary>
public static class GlossCompactMeasurementParser
{
    /// <summary>The gloss height map.</summary>
    public const string GlossPlotMetricId = "Pd3D0002";

    /// <summary>The device's gloss value in GU.</summary>
    public const string GlossGuMetricId = "Dbl0006";

    /// <summary>The centre-of-mass pixel (the instrument's "COM" point).</summary>
    public const string ComPixelMetricId = "P0001";

    /// <summary>Pixel size taken when the plot names none.</summary>
    private const double FallbackMillimetersPerPixel = 0.01;

    /// <summary>Whether the measurement holds a plot for the metric, inline or as a file.</summary>
    public static bool HasPlot3DSource(CompactMeasurement measurement, string metricId) =>
        FileOf(measurement, metricId) is not null || measurement?.GetDataFor(metricId) is not null;

    /// <summary>Reads the plot of the metric, loading its file through <paramref name="loadFile"/>.</summary>
    public static async Task<(bool Found, GlossPlot3DData? Plot)> TryResolvePlot3D(CompactMeasurement measurement, string metricId,
        Func<string, Task<byte[]>> loadFile, CancellationToken cancellationToken = default)
    {
        if (measurement is null)
        {
            return (false, null);
        }
        if (TryParsePlot3D(measurement, metricId, out var inline))
        {
            return (true, inline);
        }
        var file = FileOf(measurement, metricId);
        if (file is null || loadFile is null)
        {
            return (false, null);
        }
        cancellationToken.ThrowIfCancellationRequested();
        var bytes = await loadFile(file.Id);
        return bytes is not null && GlossPlotJsonReader.TryRead(bytes, FallbackMillimetersPerPixel, out var plot)
            ? (true, plot)
            : (false, null);
    }

    /// <summary>The gloss plot (<see cref="GlossPlotMetricId"/>).</summary>
    public static Task<(bool Found, GlossPlot3DData? Plot)> TryResolveGlossPlot3D(CompactMeasurement measurement,
        Func<string, Task<byte[]>> loadFile, CancellationToken cancellationToken = default) =>
        TryResolvePlot3D(measurement, GlossPlotMetricId, loadFile, cancellationToken);

    /// <summary>Reads a plot held inline as the metric's value (JSON text or bytes).</summary>
    public static bool TryParsePlot3D(CompactMeasurement measurement, string metricId, out GlossPlot3DData? plot)
    {
        plot = null;
        var value = measurement?.GetDataFor(metricId);
        var bytes = value switch
        {
            byte[] raw => raw,
            string text when text.TrimStart().StartsWith('{') => System.Text.Encoding.UTF8.GetBytes(text),
            JsonElement { ValueKind: JsonValueKind.Object } element => System.Text.Encoding.UTF8.GetBytes(element.GetRawText()),
            _ => null
        };
        return bytes is not null && GlossPlotJsonReader.TryRead(bytes, FallbackMillimetersPerPixel, out plot);
    }

    /// <summary>The inline gloss plot.</summary>
    public static bool TryParseGlossPlot3D(CompactMeasurement measurement, out GlossPlot3DData? plot) =>
        TryParsePlot3D(measurement, GlossPlotMetricId, out plot);

    /// <summary>The device gloss in GU, null when the measurement has none.</summary>
    public static double? TryParseGlossGu(CompactMeasurement measurement) =>
        NumericConversion.ToNullableDouble(measurement?.GetDataFor(GlossGuMetricId));

    /// <summary>The centre-of-mass pixel; false (and the origin) when the measurement has none.</summary>
    public static bool TryParseComPixel(CompactMeasurement measurement, out GlossPoint2d pixel)
    {
        pixel = default;
        var value = measurement?.GetDataFor(ComPixelMetricId);
        double[]? numbers = value switch
        {
            JsonElement { ValueKind: JsonValueKind.Object } point => [Coordinate(point, "X"), Coordinate(point, "Y")],
            System.Collections.IDictionary point => [NumericConversion.ToNullableDouble(point["X"] ?? point["x"]) ?? double.NaN,
                NumericConversion.ToNullableDouble(point["Y"] ?? point["y"]) ?? double.NaN],
            string text => text.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries)
                .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : double.NaN)
                .ToArray(),
            System.Collections.IEnumerable items => items.Cast<object>().Select(item => NumericConversion.ToNullableDouble(item) ?? double.NaN).ToArray(),
            _ => null
        };
        if (numbers is not { Length: 2 } || numbers.Any(double.IsNaN))
        {
            return false;
        }
        pixel = new GlossPoint2d(numbers[0], numbers[1]);
        return true;
    }

    private static double Coordinate(JsonElement point, string name) =>
        point.EnumerateObject().FirstOrDefault(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.Number } found
            ? found.Value.GetDouble()
            : double.NaN;

    /// <summary>The first file stored under the metric.</summary>
    private static FileReference? FileOf(CompactMeasurement measurement, string metricId) =>
        measurement?.Files?.FirstOrDefault(collection => collection.SourceId == metricId)?.Files?.FirstOrDefault();
}

/// <summary>Turns height maps into display values 0..1, top row first (the plot stores the bottom row first).</summary>
public static class GlossImagePipeline
{
    /// <summary>Heights stretched between their minimum and maximum.</summary>
    public static float[]? BuildNormalizedDisplayFloats(GlossPlot3DData plot)
    {
        if (plot?.HeightData is not { Length: > 0 } heights)
        {
            return null;
        }
        var finite = heights.Where(float.IsFinite).ToArray();
        return finite.Length == 0 ? null : BuildNormalizedDisplayFloats(plot, finite.Min(), finite.Max());
    }

    /// <summary>Heights stretched between <paramref name="low"/> and <paramref name="high"/>.</summary>
    public static float[]? BuildNormalizedDisplayFloats(GlossPlot3DData plot, float low, float high)
    {
        if (plot?.HeightData is not { Length: > 0 } || plot.HeightData.Length < plot.Columns * plot.Rows)
        {
            return null;
        }
        var span = high - low;
        var flipped = InverseDataYAxis(plot.HeightData, plot.Rows);
        for (var i = 0; i < flipped.Length; i++)
        {
            flipped[i] = span > 0 && float.IsFinite(flipped[i]) ? Math.Clamp((flipped[i] - low) / span, 0f, 1f) : 0f;
        }
        return flipped;
    }

    /// <summary>
    /// A gloss map tone-mapped around the device gloss: t = height × modifier / GU, shown as t / (1 + t).
    /// Null without a device gloss value.
    /// </summary>
    public static float[]? BuildHdrDisplayFloats(GlossPlot3DData plot, double? deviceGlossGu, double modifier)
    {
        if (deviceGlossGu is not > 0 || plot?.HeightData is not { Length: > 0 } || plot.HeightData.Length < plot.Columns * plot.Rows)
        {
            return null;
        }
        var flipped = InverseDataYAxis(plot.HeightData, plot.Rows);
        for (var i = 0; i < flipped.Length; i++)
        {
            var t = Math.Max(0, flipped[i] * modifier / deviceGlossGu.Value);
            flipped[i] = float.IsFinite((float)t) ? (float)(t / (1 + t)) : 0f;
        }
        return flipped;
    }

    /// <summary>0..1 values as 8-bit grey.</summary>
    public static byte[] ToL8Bytes(float[] values)
    {
        var bytes = new byte[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            bytes[i] = (byte)Math.Round(Math.Clamp(values[i], 0f, 1f) * 255);
        }
        return bytes;
    }

    /// <summary>A copy with the row order reversed.</summary>
    public static float[] InverseDataYAxis(float[] data, int rows)
    {
        var result = new float[data.Length];
        if (rows <= 0)
        {
            return result;
        }
        var columns = data.Length / rows;
        for (var row = 0; row < rows; row++)
        {
            Array.Copy(data, row * columns, result, (rows - 1 - row) * columns, columns);
        }
        return result;
    }
}
