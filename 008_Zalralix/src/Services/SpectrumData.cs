using System.Text.Json;
using System.Text.RegularExpressions;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Vizor.ECharts;

namespace Zalralix.Services;

/// <summary>
/// Reads the spectral reflectance data a colour measurement carries and builds its chart.
/// Returns null when the measurement holds no spectrum, so the colour charts simply do not render.
/// </summary>
public static partial class SpectrumData
{
    /// <summary>The metric id of the spectrum's values.</summary>
    public const string Spectrum = "SPECTRUM";

    /// <summary>The wavelengths (in nm) the Spectrum series is sampled at.</summary>
    public const string SpectrumWavelengths = "SPECTRUM_WAVELENGTHS";

    /// <summary>
    /// Per wavelength standard deviation across the averaged readings, aligned with SPECTRUM.
    /// </summary>
    public const string SpectrumDeviation = "HSI_SPECTRUM_STD";

    /// <summary>
    /// A spectral raster id, `SPECTRAL_&lt;start&gt;_&lt;end&gt;_&lt;step&gt;`: reflectance
    /// sampled every `step` nm from `start` (wavelengths in nm). The fallback for colour
    /// spaces stored as a raster rather than a fixed series.
    /// </summary>
    [GeneratedRegex("^SPECTRAL_(\\d+)_(\\d+)_(\\d+)$")]
    private static partial Regex RasterId();

    /// <summary>
    /// The spectrum plot the measurement shipped with, as wavelength to reflectance points for
    /// the line series to draw directly rather than index pairs it would have to look back up.
    /// Prefers the SPECTRUM and SPECTRUM_WAVELENGTHS series; falls back to a SPECTRAL_&lt;start&gt;_
    /// &lt;end&gt;_&lt;step&gt; raster. Null when neither is present with more than one value,
    /// or the series and its wavelengths do not pair up one to one.
    /// </summary>
    /// <remarks>
    /// The series form carries its own wavelength axis, which is the safer of the two, so it is preferred.
    /// </remarks>
    public static IReadOnlyList<GraphCoord>? Read(CompactMeasurement measurement)
    {
        // A null measurement gives no chart rather than an exception, so callers may pass whatever
        // is selected.
        if (measurement is null)
        {
            return null;
        }

        // Series of values the way they were written: JSON hands them back boxed, so each is
        // unboxed here, and a value that is not a number becomes NaN.
        List<double>? values = Numbers(measurement.Data
            .FirstOrDefault(data => data.MetricId == Spectrum)?.Value);

        List<double>? wavelengths = Numbers(measurement.Data
            .FirstOrDefault(data => data.MetricId == SpectrumWavelengths)?.Value);

        // The series form wins only with at least two values and exactly one wavelength per value;
        // otherwise the raster is tried, so a mismatched pair never draws shifted points.
        if (values is { Count: > 1 } && wavelengths is { } axis && axis.Count == values.Count)
        {
            // Each value takes the wavelength at the same index, e.g. axis [400, 410] and values
            // [0.2, 0.3] give (400, 0.2) and (410, 0.3).
            return axis.Zip(values, (x, y) => new GraphCoord(x, y)).ToList();
        }

        // The first raster in the data order with two or more samples wins; later rasters are not
        // looked at.
        foreach (CompactData data in measurement.Data)
        {
            System.Text.RegularExpressions.Match raster = RasterId().Match(data.MetricId);
            // A raster id that matches but holds no series, or a single sample, is skipped rather
            // than returned.
            if (!raster.Success
                || Numbers(data.Value) is not { Count: > 1 } samples)
            {
                continue;
            }

            // The regex allows only digits, so parsing with the invariant culture cannot fail
            // here; the end group is never read, so the sample count alone sets the last
            // wavelength.
            double start = double.Parse(raster.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            double step = double.Parse(raster.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);

            // Wavelength i is start + i × step, e.g. SPECTRAL_400_700_10 with 31 samples runs 400,
            // 410, … 700.
            return samples.Select((y, i) => new GraphCoord(start + i * step, y)).ToList();
        }

        return null;
    }

    /// <summary>
    /// One source's spectrum: the SPECTRUM series on its wavelengths, or one SPECTRAL_ raster by its id, read as
    /// <see cref="Read"/> reads them. Null for any other id.
    /// </summary>
    public static IReadOnlyList<GraphCoord>? ReadSource(CompactMeasurement measurement, string metricId)
        => IsSpectrumMetric(metricId) ? ReadSpectrumSource(measurement, metricId) : null;

    /// <summary>Whether the metric holds a spectrum: SPECTRUM or a SPECTRAL_ raster.</summary>
    public static bool IsSpectrumMetric(string metricId) => metricId == Spectrum || RasterId().IsMatch(metricId);

    private static IReadOnlyList<GraphCoord>? ReadSpectrumSource(CompactMeasurement measurement, string metricId)
    {
        if (measurement is null || (metricId != Spectrum && !RasterId().IsMatch(metricId)))
        {
            return null;
        }

        return Read(new CompactMeasurement
        {
            Data = [.. measurement.Data.Where(data => data.MetricId == metricId || (metricId == Spectrum && data.MetricId == SpectrumWavelengths))],
        });
    }

    /// <summary>
    /// The per wavelength standard deviation (HSI_SPECTRUM_STD) the measurement carries, or null
    /// when there is none, or when it does not line up with the spectrum one to one.
    /// </summary>
    public static IReadOnlyList<double>? Deviation(CompactMeasurement measurement, int count)
    {
        // A null measurement or a missing deviation both give null, which leaves the chart without
        // a band.
        List<double>? deviation = Numbers(measurement
            ?.Data
            .FirstOrDefault(data => data.MetricId == SpectrumDeviation)
            ?.Value);

        // The count must equal the spectrum's point count, because the band indexes the deviation
        // by the line's index.
        return deviation is not null && deviation.Count == count ? deviation : null;
    }

    /// <summary>
    /// One colour's series: the reflectance line, and, when a deviation is given, a translucent
    /// ±σ band behind it. The band is a silent custom series drawn as a polygon between the upper
    /// and lower bounds, without tooltip or animation, placed below the line so the line sits on top.
    /// </summary>
    public static List<ISeries> BandSeries(string name, string colour,
        IReadOnlyList<GraphCoord> line, IReadOnlyList<double>? deviation, string? stack)
    {
        List<ISeries> series = [];

        // A band needs at least two points to enclose an area; the deviation is assumed to be as
        // long as the line, which Deviation ensures.
        if (deviation is not null && line.Count > 1)
        {
            // Bounds are rounded to three decimals, e.g. 0.4213 + 0.0150 gives 0.436.
            List<(double Wavelength, double Value)> upper = line
                .Select((point, i) => (point.X, Math.Round(point.Y + deviation[i], 3)))
                .ToList();
            List<(double Wavelength, double Value)> lower = line
                .Select((point, i) => (point.X, Math.Round(point.Y - deviation[i], 3)))
                .ToList();

            // The band's data holds both bounds so ECharts includes them when it sizes the axes
            // and clips; the polygon itself is drawn from the literals in the renderer.
            series.Add(new CustomSeries
            {
                Name = name + " ±σ",
                Id = stack,
                RenderItem = new JavascriptFunction(BandPolygon(upper, lower, colour)),
                Data = upper.Concat(lower).Select(point => (object)new double[] { point.Wavelength, point.Value }).ToList(),
                Clip = true,
                Silent = true,
                Z = 1,
                Tooltip = new Tooltip { Show = false },
                Animation = false
            });
        }

        // The line is added after the band and sits at Z 2 against the band's 1, so it is always
        // drawn on top.
        series.Add(new LineSeries
        {
            Name = name,
            Data = line.Select(point => (object)new double[] { point.X, Math.Round(point.Y, 3) }).ToList(),
            ShowSymbol = false,
            Smooth = false,
            Z = 2,
            LineStyle = new LineStyle { Width = 2, Color = colour },
            ItemStyle = new ItemStyle { Color = colour },
            Emphasis = new Emphasis { Focus = "series" }
        });

        return series;
    }

    /// <summary>
    /// A measurement's spectrum as a native themed ECharts chart: wavelength on a value axis so
    /// ECharts lays the wavelengths out and reads them on hover without being handed evenly spaced
    /// categories. Zooms with the wheel along both axes, with an optional deviation band.
    /// </summary>
    public static ChartOptions Chart(IReadOnlyList<GraphCoord> line,
        IReadOnlyList<double>? deviation, string colour, string name, string xName, string yName) =>
        new()
        {
            Tooltip = new Tooltip { Trigger = TooltipTrigger.Axis },
            Grid = new Grid
            {
                Left = "48", Right = "24", Bottom = "40", Top = "24",
                ContainLabel = true
            },
            DataZoom =
            [
                new InsideDataZoom { Start = 0, End = 100, FilterMode = DataZoomFilterMode.WeakFilter, XAxisIndex = 0 },
                new InsideDataZoom { Start = 0, End = 100, FilterMode = DataZoomFilterMode.WeakFilter, YAxisIndex = 0 }
            ],
            XAxis = WavelengthAxis(xName, line.Min(point => point.X), line.Max(point => point.X)),
            YAxis = new YAxis
            {
                Type = AxisType.Value,
                Name = yName,
                NameLocation = NameLocation.Middle,
                NameGap = 40,
                Min = 0,
                NameTextStyle = new NameTextStyle { FontWeight = FontWeight.Bolder, Color = "#808080" },
                AxisLabel = new AxisLabel { Color = "#808080" },
                SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } }
            },
            Series = BandSeries(name, colour, line, deviation, "spread")
        };

    /// <summary>The spectrum chart's wavelength axis: bolder neutral name, labels and grid.</summary>
    public static XAxis WavelengthAxis(string name, double shortest, double longest) => new()
    {
        Type = AxisType.Value,
        Name = name,
        NameLocation = NameLocation.Middle,
        NameGap = 28,
        Min = Math.Floor(shortest),
        Max = Math.Ceiling(longest),
        NameTextStyle = new NameTextStyle { FontWeight = FontWeight.Bolder, Color = "#808080" },
        AxisLabel = new AxisLabel { Color = "#808080" },
        SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } }
    };

    /// <summary>The ±σ band between the upper and lower point series, as a CustomSeries renderer:
    /// a polygon walking forward along the upper bounds and back along the lower ones, filled in
    /// the line's own colour (faint). Drawn once, for the first data item only.</summary>
    private static string BandPolygon(IReadOnlyList<(double Wavelength, double Value)> upper,
        IReadOnlyList<(double Wavelength, double Value)> lower, string colour) =>
        "function (params, api) { if (params.dataIndex !== 0) { return null; }" +
        $" var upper = {Points(upper)}; var lower = {Points(lower.Reverse())};" +
        " var points = upper.concat(lower).map(function (p) { return api.coord(p); });" +
        $" return {{ type: 'polygon', shape: {{ points: points }}, style: {{ fill: '{colour}', opacity: 0.18 }}, silent: true }}; }}";

    /// <summary>
    /// The value of a series as its numbers, null when it is not a series. JSON hands a
    /// measurement's series back as boxed values (numbers, JSON elements, the occasional numeric
    /// string), so this is the one place they are unboxed; an entry that is not a number becomes NaN.
    /// </summary>
    internal static List<double>? Numbers(object? value)
    {
        // A string is IEnumerable of characters, so it is ruled out before the generic enumeration
        // below.
        switch (value)
        {
            case null or string:
                return null;
            // Only a JSON array counts as a series; any other JSON element is not IEnumerable and
            // falls through to null.
            case JsonElement { ValueKind: JsonValueKind.Array } json:
                return json.EnumerateArray().Select(element => element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out double x) ? x : double.NaN).ToList();
        }

        if (value is not System.Collections.IEnumerable sequence)
        {
            return null;
        }

        // Entries keep their positions, NaN included, so counts still line up with the wavelength
        // series.
        List<double> numbers = new();
        foreach (object? item in sequence)
        {
            // The exact numeric types come first so they avoid the IConvertible path; a numeric
            // string is parsed with the invariant culture, and one that does not parse throws.
            numbers.Add(item switch
            {
                double x => x,
                float x => x,
                decimal x => (double)x,
                int x => x,
                long x => x,
                JsonElement { ValueKind: JsonValueKind.Number } element when element.TryGetDouble(out double x) => x,
                IConvertible convertible => convertible.ToDouble(System.Globalization.CultureInfo.InvariantCulture),
                _ => double.NaN
            });
        }

        return numbers;
    }

    /// <summary>JS literal of [x, y] pairs for the spectrum band renderer, round tripping doubles.</summary>
    internal static string Points(IEnumerable<(double Wavelength, double Value)> points) =>
        "[" + string.Join(",", points.Select(point =>
            $"[{point.Wavelength.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}," +
            $"{point.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}]")) + "]";
}
