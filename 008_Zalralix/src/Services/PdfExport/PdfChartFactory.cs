using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalralix.Services.PdfExport;

/// <summary>
/// Option JSON of the charts in a report, in the ECharts shape: a <c>category</c> or
/// <c>value</c> x axis, a <c>value</c> y axis and <c>series</c> of <c>bar</c>,
/// <c>radar</c> or <c>line</c>.
/// </summary>
public static class PdfChartFactory
{
    private static readonly string[] LedColors =
    [
        "#ff00ff", "#99cc66", "#cc9966", "#cc66cc", "#66cc99", "#A16C47", "#6699cc"
    ];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private const string GridLineColor = "#7e7e7e8f";

    /// <summary>
    /// Overlapping bar chart of the LED histogram rows: the categories are the distinct X
    /// values of all rows, each bar is the last Y of a row at that X (0 where it has none).
    /// </summary>
    public static string HistogramJson(List<GraphCoord[]> graphCoordinates)
    {
        // The categories are shared by all series, so every data list below has the same length
        // and order as the x axis.
        var xs = graphCoordinates.SelectMany(a => a).Select(p => p.X).Distinct().OrderBy(x => x)
            .ToArray();
        var xCategories = new List<string>(xs.Select(x => x.ToString("G", CultureInfo.InvariantCulture)));
        var series = new List<object>();
        for (var index = 0; index < graphCoordinates.Count; index++)
        {
            // Duplicate X values within one row keep the last Y; missing X values become 0 through
            // GetValueOrDefault.
            var perX = graphCoordinates[index].GroupBy(p => p.X)
                .ToDictionary(group => group.Key, group => group.Last().Y);
            series.Add(new
            {
                name = SeriesName(index, graphCoordinates.Count),
                type = "bar",
                barCategoryGap = "0%",
                barGap = "-100%",
                itemStyle = new { color = LedColors[index % LedColors.Length], opacity = 0.5 },
                data = xs.Select(x => perX.GetValueOrDefault(x)).ToList(),
            });
        }

        return Serialize(new
        {
            legend = LegendRight(graphCoordinates.Count),
            grid = new { left = 0, right = 90, top = 10, bottom = 10, containLabel = true },
            xAxis = new { type = "category", data = xCategories, splitLine = SplitLine() },
            yAxis = new { type = "value", splitLine = SplitLine() },
            series,
        });
    }

    /// <summary>
    /// Circular radar of the hue chart: one spoke per hue rounded to whole degrees, in the
    /// same spoke order on every series; the spokes reach 10% above the largest value.
    /// </summary>
    public static string HueSpiderJson(List<GraphCoord[]> graphCoordinates)
    {
        // X values are rounded to whole degrees, so 44.6 and 45.4 fall on the same 45° spoke, and
        // within a row the last one wins.
        var spokes = graphCoordinates.SelectMany(a => a).Select(p => (int)Math.Round(p.X))
            .Distinct().OrderBy(x => x).ToArray();
        // DefaultIfEmpty gives 0 for no points, so every spoke max is 0; with a largest Y of 50
        // the max is 55.
        var maxY = graphCoordinates.SelectMany(a => a).Select(p => p.Y).DefaultIfEmpty().Max() * 1.1;
        var series = new List<object>();
        for (var index = 0; index < graphCoordinates.Count; index++)
        {
            var perX = graphCoordinates[index].GroupBy(p => (int)Math.Round(p.X))
                .ToDictionary(group => group.Key, group => group.Last().Y);
            series.Add(new
            {
                name = SeriesName(index, graphCoordinates.Count),
                value = spokes.Select(x => perX.GetValueOrDefault(x)).ToList(),
                lineStyle = new { color = LedColors[index % LedColors.Length] },
                areaStyle = new { opacity = 0.25 },
                itemStyle = new { borderWidth = 2 },
                symbol = "none",
            });
        }

        return Serialize(new
        {
            legend = LegendRight(graphCoordinates.Count),
            radar = new
            {
                shape = "circle",
                indicator = spokes.Select(x => new { name = $"{x}°", max = maxY }).ToList(),
                splitLine = new { show = false },
            },
            series = new List<object> { new { type = "radar", data = series } },
        });
    }

    /// <summary>
    /// Line chart of the length profile along the measuring line.
    /// </summary>
    public static string ProfileLineJson(
        IReadOnlyList<GraphCoord> profileLine,
        double yAxisMax,
        string xAxisName,
        string yAxisName)
    {
        // Non-finite points are dropped, since NaN or infinity cannot be written as JSON numbers.
        var points = profileLine.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))
            .Select(p => new[] { p.X, p.Y }).ToList();
        return Serialize(new
        {
            grid = new { left = 48, right = 24, top = 16, bottom = 10, containLabel = true },
            xAxis = new
            {
                type = "value", name = xAxisName, nameLocation = "middle", nameGap = 28,
                nameTextStyle = new { fontWeight = "bold" }, splitLine = SplitLine(),
            },
            yAxis = new
            {
                type = "value", name = yAxisName, nameLocation = "middle", nameGap = 28,
                nameTextStyle = new { fontWeight = "bold" }, min = 0,
                max = yAxisMax <= 0 ? (double?)null : yAxisMax, splitLine = SplitLine(),
            },
            series = new List<object>
            {
                new { type = "line", data = points, showSymbol = false, lineStyle = new { width = 2, color = "#7ec8e3" } }
            },
        });
    }

    /// <summary>
    /// The seventh series, index 6, is always named "Spot LED"; count is not used.
    /// </summary>
    private static string SeriesName(int index, int count) =>
        index == 6 ? "Spot LED" : $"LED {index + 1}";

    private static object LegendRight(int seriesCount) =>
        new { show = seriesCount > 1, orient = "vertical", right = 0, top = "middle", itemGap = 12 };

    private static object SplitLine() => new { lineStyle = new { color = GridLineColor } };

    private static string Serialize(object options) => JsonSerializer.Serialize(options, JsonOptions);

}
