using System.Globalization;
using Microsoft.AspNetCore.Components;
using Zalralix.Services;
using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Vizor.ECharts;

namespace Zalralix.Components;

/// <summary>
/// Three scatter charts, one per pair of CIELAB axes, of the finite pixels in the
/// measurement's spectral preview cube. Each point is tinted with its pixel's colour.
/// The means of the CIELAB metrics are drawn as a dot per chart.
///
/// The cube is decoded off the UI thread.
/// </summary>
public partial class ColourDistributionSection : ComponentBase
{
    /// <summary>
    /// The cube is thinned to a stride that leaves at most this many points.
    /// </summary>
    const int MaxPoints = 6000;

    string _loadedId;
    ChartOptions[] Charts { get; set; }
    string Error { get; set; }

    /// <summary>
    /// Bumped each time the charts are rebuilt, keying the charts' components so that they
    /// are replaced outright rather than patched.
    /// </summary>
    int _version;

    [Parameter]
    public CompactMeasurement Measurement { get; set; }

    [Inject]
    IMeasurementService MeasurementService { get; set; }

    /// <summary>
    /// Whether the section is offered for the measurement.
    /// </summary>
    public static bool Offers(CompactMeasurement measurement) =>
        SpectralImageSection.Offers(measurement);

    protected override async Task OnParametersSetAsync()
    {
        // Reloading only when the identifier changes keeps re-renders of the parent from fetching
        // and decoding the cube again.
        if (Measurement?.Identifier == null || Measurement.Identifier == _loadedId)
        {
            return;
        }

        var id = _loadedId = Measurement.Identifier;
        Charts = null;
        Error = null;

        var file = Measurement.Files
            .FirstOrDefault(collection => collection.SourceId == "HSI_PREVIEW_CUBE")
            ?.Files.FirstOrDefault();

        if (file == null)
        {
            Error = L["This measurement carries no spectral image."];
            return;
        }

        try
        {
            var bytes = await MeasurementService.LoadFile(file.Id);
            // Both the decoding and the thinning run on the thread pool; only the finished points
            // come back to the component.
            var points = await Task.Run(() => Points(SpectralPreviewCube.Read(bytes)));

            // A newer measurement has been set while this one loaded; its own load owns the charts.
            if (id != _loadedId)
            {
                return;
            }

            // All pixels have a non-finite lightness, which the message ties to a spectral range
            // that misses the visible range.
            if (points.Count == 0)
            {
                Error = L["The spectral range does not cover the visible range, so there are no colour values."];
                return;
            }

            var l = Value("LAB_L");
            var a = Value("LAB_A");
            var b = Value("LAB_B");

            // Charts is assigned only once all three charts are built, so the markup never sees a
            // partial array.
            Charts =
            [
                // The visible gamut: +a is red, -a green, +b yellow, -b blue.
                Chart(points, point => point.A, point => point.B, "a*", "b*", a, b, true),
                // Hue and lightness together.
                Chart(points, point => point.A, point => point.L, "a*", "L*", a, l, false),
                // Yellow and blue against lightness.
                Chart(points, point => point.B, point => point.L, "b*", "L*", b, l, false),
            ];

            // The new version gives every chart a new key, so the old chart components are
            // replaced rather than patched with the new options.
            _version++;
        }
        catch (Exception ex)
        {
            if (id != _loadedId)
            {
                return;
            }

            // The exception text is shown as is, in place of the charts.
            Error = ex.Message;
        }
    }

    /// <summary>
    /// The mean of a CIELAB metric, or null when the measurement carries none.
    /// </summary>
    double? Value(string metricId) =>
        Measurement.Data.FirstOrDefault(data => data.MetricId == metricId)?.Value is IConvertible value
            ? value.ToDouble(CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// The cube's pixels as CIELAB, thinned so that at most <see cref="MaxPoints"/> remain.
    /// Pixels whose lightness is not finite are dropped.
    /// </summary>
    static List<Point> Points(SpectralPreviewCube cube)
    {
        var pixels = cube.Width * cube.Height;
        // Integer division rounds the stride down, so slightly more than MaxPoints may survive:
        // 10,000 pixels give a step of 1 and keep all 10,000; 20,000 give a step of 3 and keep
        // 6,667. Below MaxPoints pixels the quotient is 0, and the floor of 1 stops the loop from
        // never advancing.
        var step = Math.Max(1, pixels / MaxPoints);

        var points = new List<Point>();

        for (var p = 0; p < pixels; p += step)
        {
            // Lab and Rgb are read as three interleaved values per pixel, so pixel p starts at
            // index p * 3 in both.
            var l = cube.Lab[p * 3];

            // Only lightness is tested; a* and b* are taken as they come once L* is finite.
            if (float.IsFinite(l))
            {
                points.Add(new Point(
                    l,
                    cube.Lab[p * 3 + 1],
                    cube.Lab[p * 3 + 2],
                    $"#{cube.Rgb[p * 3]:X2}{cube.Rgb[p * 3 + 1]:X2}{cube.Rgb[p * 3 + 2]:X2}"));
            }
        }

        return points;
    }

    static ChartOptions Chart(
        List<Point> points,
        Func<Point, float> x,
        Func<Point, float> y,
        string xName,
        string yName,
        double? meanX,
        double? meanY,
        bool square)
    {
        var xs = points.Select(x).ToList();
        var ys = points.Select(y).ToList();

        var (xMin, xMax) = Range(xs, meanX);
        var (yMin, yMax) = Range(ys, meanY);

        // Lightness is bounded, so its axis is kept within 0 to 100.
        if (yName == "L*")
        {
            yMin = Math.Max(0, yMin);
            yMax = Math.Min(100, yMax);
        }

        if (square)
        {
            // The axes share a unit, so they share a zoom.
            var min = Math.Min(xMin, yMin);
            var max = Math.Max(xMax, yMax);
            (xMin, xMax, yMin, yMax) = (min, max, min, max);
        }

        var series = new List<ISeries>
        {
            new ScatterSeries
            {
                Name = "pixels",
                SymbolSize = 4,
                // Rounded, so that the tooltip stays short; each point carries its pixel's colour.
                Data = points.Select(point => (object)new
                {
                    value = new double[]
                    {
                        Math.Round(x(point), 2),
                        Math.Round(y(point), 2),
                    },
                    itemStyle = new { color = point.Colour },
                }).ToList(),
                Animation = false,
            },
        };

        // The mean dot is drawn only when both metrics of the pair are present.
        if (meanX is { } middleX && meanY is { } middleY)
        {
            series.Add(new ScatterSeries
            {
                Name = "mean",
                SymbolSize = 11,
                Data = new List<object> { new double[] { Math.Round(middleX, 2), Math.Round(middleY, 2) } },
                ItemStyle = new ItemStyle
                {
                    Color = "#000000",
                    BorderColor = "#ffffff",
                    BorderWidth = 1.5,
                },
                Z = 10,
                Animation = false,
            });
        }

        return new ChartOptions
        {
            Tooltip = new Tooltip { Trigger = TooltipTrigger.Item },
            Grid = new Grid { Left = "36", Right = "16", Top = "16", Bottom = "36", ContainLabel = true },
            XAxis = Axis(xName, xMin, xMax),
            YAxis = new YAxis
            {
                Type = AxisType.Value,
                Name = yName,
                NameLocation = NameLocation.Middle,
                NameGap = 32,
                NameRotate = 0,
                Min = yMin,
                Max = yMax,
                NameTextStyle = new NameTextStyle { Color = "#808080", FontWeight = FontWeight.Normal },
                AxisLabel = new AxisLabel { Color = "#808080" },
                SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } },
            },
            Series = series,
        };
    }

    static XAxis Axis(string name, double min, double max) => new XAxis
    {
        Type = AxisType.Value,
        Name = name,
        NameLocation = NameLocation.Middle,
        NameGap = 24,
        Min = min,
        Max = max,
        NameTextStyle = new NameTextStyle { Color = "#808080", FontWeight = FontWeight.Normal },
        AxisLabel = new AxisLabel { Color = "#808080" },
        SplitLine = new SplitLine { LineStyle = new LineStyle { Color = "#7e7e7e8f" } },
    };

    /// <summary>
    /// The chart's extent, snapped out to a multiple of five. The mean is counted in, so
    /// that its dot cannot fall outside the plot.
    /// </summary>
    static (double Min, double Max) Range(List<float> values, double? mean)
    {
        // Without a mean, MaxValue and MinValue leave the pixel extent alone. values is never
        // empty here, since an empty point list returns before any chart is built.
        var min = Math.Min(values.Min(), mean ?? double.MaxValue);
        var max = Math.Max(values.Max(), mean ?? double.MinValue);

        // One more step of five on each side leaves a margin around the outermost points.
        return (Math.Floor(min / 5) * 5 - 5, Math.Ceiling(max / 5) * 5 + 5);
    }

    /// <summary>
    /// One of the cube's pixels, in CIELAB, with its own colour kept for the tooltip.
    /// </summary>
    sealed record Point(float L, float A, float B, string Colour);
}
