/*
 * Turns an AiChart model into ECharts options for display and builds a tab-separated copy of its
 * data for the clipboard. OnParametersSet calls Build only when a different chart instance
 * arrives, and the result is kept in _options. Build chooses a numeric or categorical X axis, maps
 * each series through Series and Points, or folds all series into one box plot through BoxSeries,
 * then hangs any markers on the first series. CopyData writes the ToTsv text to the clipboard and
 * raises _copied for 1.5 seconds.
 */
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System.Text;
using Zalralix.Services.Ai.Analysis;
using Zalralix.Services.Ai.Presentation;
using Vizor.ECharts;
using TextCopy;

namespace Zalralix.Components.Ai;

public partial class AiChartView
{
    // Categorical colors for multi-series charts.
    private static readonly string[] Palette =
    [
        "#7c5cff", "#2fa4e7", "#20b486", "#f39c12",
        "#e5486b", "#8e6c4a", "#5b8def", "#b45fd1", "#3fb8af", "#c0a03a"
    ];

    /// <summary>
    /// Used for axis names, axis labels, the legend text and marker labels, so all chart text
    /// shares one neutral tone.
    /// </summary>
    private const string AxisColor = "#808080";

    /// <summary>
    /// The eight-digit hex carries an alpha channel, so split lines draw translucent behind the
    /// data.
    /// </summary>
    private const string GridColor = "#7e7e7e40";

    /// <summary>
    /// Options from the last Build call; they are replaced only when _builtFor no longer matches
    /// Chart.
    /// </summary>
    private ChartOptions? _options;
    /// <summary>
    /// Holds the chart instance that _options was built from, compared by reference rather than by
    /// content.
    /// </summary>
    private AiChart? _builtFor;
    /// <summary>
    /// Stays true for the 1.5 second window after a copy, so the view can show that the copy
    /// happened.
    /// </summary>
    private bool _copied;

    [Parameter, EditorRequired]
    public required AiChart Chart { get; set; }

    [Inject] private IStringLocalizer<Global> L { get; set; } = default!;

    /// <summary>
    /// Bar, Histogram and any other kind share the column icon.
    /// </summary>
    private string Icon => Chart.Kind switch
    {
        AiChartKind.Line => "chart-line",
        AiChartKind.Scatter => "chart-scatter",
        AiChartKind.Box => "chart-candlestick",
        _ => "chart-column"
    };

    protected override void OnParametersSet()
    {
        // Only a new instance triggers a rebuild: changing fields on the same AiChart object
        // leaves the old options in place, and an equal but distinct object still rebuilds.
        if (ReferenceEquals(_builtFor, Chart))
            return;

        _builtFor = Chart;
        _options = Build(Chart);
    }

    private async Task CopyData()
    {
        // The clipboard gets the TSV text first, so the copied state only shows once that await
        // has finished.
        await ClipboardService.SetTextAsync(ToTsv(Chart));
        _copied = true;
        // Renders the raised flag before the delay; the second call hides it again once the delay
        // ends.
        StateHasChanged();
        await Task.Delay(1500);
        _copied = false;
        StateHasChanged();
    }

    private static ChartOptions Build(AiChart chart)
    {
        // Precedence groups this as (Scatter, Line or Histogram) && every series has X values. A
        // single series without X turns the whole chart categorical, and with no series All is
        // true.
        var numericX =
            chart.Kind is AiChartKind.Scatter
                          or AiChartKind.Line or AiChartKind.Histogram
                          && chart.Series.All(series => series.X is { Count: > 0 });

        // Without explicit categories the labels are 1-based positions up to the longest series:
        // series of 3 and 5 points give "1" to "5". A box plot uses one category per series name
        // instead.
        var categories = chart.Kind != AiChartKind.Box
            ? chart.Categories?.ToList()
              ?? Enumerable.Range(1, chart.Series.Max(series => series.Y.Count))
                  .Select(index => index.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList()
            : chart.Series.Select(series => series.Name).ToList();

        // A box chart collapses every series into one BoxplotSeries, so the list then holds a
        // single entry.
        var series = chart.Kind != AiChartKind.Box
            ? chart.Series
                .Select((entry, index) => Series(chart.Kind, entry, index, numericX))
                .ToList()
            : [BoxSeries(chart)];

        // Markers (thresholds / means) become MarkLines on the first series,
        // so they read as guides rather than owning categorical labels.
        if (chart.Markers is { Count: > 0 } markers && series.Count > 0)
            AttachMarkers(series[0], markers, numericX);

        // The legend and the taller 48 bottom grid margin go together: both appear only for
        // several non-box series, leaving room for the scrolling legend at the bottom.
        return new ChartOptions
        {
            Color = Palette.Cast<object>().ToList(),
            Tooltip = new Tooltip
            {
                Trigger = chart.Kind is AiChartKind.Scatter or AiChartKind.Line
                    ? TooltipTrigger.Axis
                    : TooltipTrigger.Item,
                Confine = true
            },
            Legend = chart.Series.Count <= 1 || chart.Kind == AiChartKind.Box
                ? null
                : new Legend
                {
                    Show = true, Type = LegendType.Scroll, Bottom = "0",
                    TextStyle = new TextStyle { Color = AxisColor }
                },
            Grid = new Grid
            {
                Left = "8", Right = "16", Top = "16",
                Bottom = chart.Series.Count > 1 && chart.Kind != AiChartKind.Box ? "48" : "16",
                ContainLabel = true
            },
            // Long series: let ECharts window into the data, stays responsive.
            DataZoom = chart.Kind is AiChartKind.Line or AiChartKind.Scatter
                ? [new InsideDataZoom { FilterMode = DataZoomFilterMode.WeakFilter, XAxisIndex = 0 }]
                : null,
            XAxis = new XAxis
            {
                Type = numericX ? AxisType.Value : AxisType.Category,
                Data = !numericX
                    ? categories.ToList()
                    : null,
                Scale = numericX,
                Name = chart.XLabel,
                NameLocation = NameLocation.Middle,
                NameGap = 28,
                NameTextStyle = new NameTextStyle { Color = AxisColor },
                AxisLabel = new AxisLabel { Color = AxisColor, HideOverlap = true },
                SplitLine = new SplitLine { Show = numericX, LineStyle = new LineStyle { Color = GridColor } }
            },
            YAxis = new YAxis
            {
                Type = AxisType.Value,
                // Histograms and bars are counts/frequencies: a bar means its value, so the
                // axis has to start at zero. A non-zero baseline fakes taller bars.
                Scale = chart.Kind is not (AiChartKind.Bar or AiChartKind.Histogram),
                Name = chart.YLabel,
                NameLocation = NameLocation.Middle,
                NameGap = 44,
                NameTextStyle = new NameTextStyle { Color = AxisColor },
                AxisLabel = new AxisLabel { Color = AxisColor },
                SplitLine = new SplitLine { LineStyle = new LineStyle { Color = GridColor } }
            },
            Series = series
        };
    }

    private static ISeries Series(AiChartKind kind, AiChartSeries entry, int index, bool numericX)
    {
        var data = Points(entry, numericX);
        // Colors cycle past the palette's end, so the twelfth series (index 11) reuses Palette[1].
        var color = Palette[index % Palette.Length];

        // Bar, Histogram and any other non-box kind all fall through to a BarSeries, and only
        // their gap and corner radius differ.
        return kind switch
        {
            AiChartKind.Line => new LineSeries
            {
                Name = entry.Name,
                Data = data,
                ShowSymbol = entry.Y.Count <= 200,
                SymbolSize = 5,
                ConnectNulls = false,
                // Sparse series get a '-' so the curve visibly breaks at the gap.
                LineStyle = new LineStyle { Width = 2, Color = color },
                ItemStyle = new ItemStyle { Color = color },
                Emphasis = new Emphasis { Focus = "series" }
            },
            AiChartKind.Scatter => new ScatterSeries
            {
                Name = entry.Name,
                Data = data,
                SymbolSize = entry.Y.Count > 2000 ? 3 : 7,
                ItemStyle = new ItemStyle { Color = color, Opacity = 0.75 },
                Emphasis = new Emphasis { Focus = "series" }
            },
            _ => new BarSeries
            {
                Name = entry.Name,
                Data = data,
                BarCategoryGap = kind == AiChartKind.Histogram ? "2%" : "30%",
                BarMaxWidth = 48,
                ItemStyle = new ItemStyle
                {
                    Color = color,
                    BorderRadius = kind == AiChartKind.Histogram ? 2 : 4
                },
                Emphasis = new Emphasis { Focus = "series" }
            }
        };
    }

    private static List<object> Points(AiChartSeries entry, bool numericX)
    {
        // Sized to the Y count because exactly one point is added per Y entry.
        var points = new List<object>(entry.Y.Count);

        // X and Labels are read by the same index as Y; where they are shorter, the remaining
        // points get no X pair or no label.
        for (var index = 0; index < entry.Y.Count; index++)
        {
            // A gap stays a gap: '-' is the ECharts convention for "no value here".
            object y = entry.Y[index] is { } value && double.IsFinite(value)
                ? value
                : "-";

            // A label list shorter than Y leaves later points as plain values without a name.
            string? label = entry.Labels is { } labels && index < labels.Count
                ? labels[index]
                : null;

            // On a numeric axis each point is an [x, y] pair, and a missing or non-finite x
            // becomes "-" like y. Otherwise the point is just y, placed by its position among the
            // categories.
            object core = numericX && entry.X is { } x && index < x.Count
                ? new object[] { x[index] is { } xValue && double.IsFinite(xValue) ? xValue : "-", y }
                : y;

            // A labelled point becomes an object whose 'name' carries the label.
            points.Add(label is null ? core : new { value = core, name = label });
        }

        return points;
    }

    /// <summary>
    /// The box series is named by the Y label, falling back to the chart title.
    /// </summary>
    private static ISeries BoxSeries(AiChart chart) => new BoxplotSeries
    {
        Name = chart.YLabel ?? chart.Title,
        Data = chart.Series.Select(entry =>
        {
            // OfType<double> drops null entries and the filter drops NaN and infinities before the
            // statistics are taken.
            var values = entry.Y.OfType<double>().Where(double.IsFinite).ToList();
            var stats = Statistics.Describe(values);

            // An empty array keeps this series' slot so each box stays aligned with its category
            // name.
            if (stats is null)
                return (object)Array.Empty<double>();

            // Tukey whiskers: the most extreme observations still within 1.5 IQR of the box.
            var low = values.Where(value => value >= stats.Q1 - 1.5 * stats.InterquartileRange)
                .DefaultIfEmpty(stats.Min).Min();
            // Example: Q1 10, Q3 20 and IQR 10 put the upper fence at 35; values up to 30 plus an
            // outlier of 50 give a whisker at 30. DefaultIfEmpty falls back to the max if nothing
            // passes.
            var high = values.Where(value => value <= stats.Q3 + 1.5 * stats.InterquartileRange)
                .DefaultIfEmpty(stats.Max).Max();

            // ECharts boxplot data is five numbers in this order: low whisker, Q1, median, Q3,
            // high whisker.
            return new[] { low, stats.Q1, stats.Median, stats.Q3, high }
                .Select(MeasurementAnalysisTools.Round).ToArray();
        }).ToList(),
        ItemStyle = new ItemStyle
        {
            Color = "#7c5cff33",
            BorderColor = "#7c5cff"
        }
    };

    /// <summary>
    /// A marker on the Y axis becomes a horizontal line; a marker on the X axis becomes a
    /// vertical line, and only when the X axis is numeric.
    /// </summary>
    private static void AttachMarkers(
        ISeries series, IReadOnlyList<AiChartMarker> markers, bool numericX)
    {
        // X markers need a value axis to sit on, so on a categorical X axis they are dropped here.
        var lines = markers
            .Where(marker => marker.Axis == AiChartAxis.Y || numericX)
            .Select(marker => marker.Axis == AiChartAxis.Y
                ? (object)new
                {
                    yAxis = marker.Value,
                    name = marker.Label,
                    lineStyle = MarkerStyle(marker.Kind),
                    // The label sits at the inner end above the line, so it stays clear
                    // of the axis ticks and title.
                    label = new { formatter = marker.Label, position = "insideEndTop", color = AxisColor }
                }
                : new
                {
                    xAxis = marker.Value,
                    name = marker.Label,
                    lineStyle = MarkerStyle(marker.Kind),
                    label = new { formatter = marker.Label, position = "end", color = AxisColor }
                })
            .ToList();

        // Silent keeps the lines from reacting to the mouse and Symbol none removes the arrowheads
        // at the line ends.
        var mark = new MarkLine { Silent = true, Symbol = "none", Data = lines };

        // Each concrete series type has its own MarkLine property, so the mark is assigned through
        // a type switch; a type not listed here would get no markers.
        switch (series)
        {
            case LineSeries line: line.MarkLine = mark; break;
            case ScatterSeries scatter: scatter.MarkLine = mark; break;
            case BarSeries bar: bar.MarkLine = mark; break;
            case BoxplotSeries box: box.MarkLine = mark; break;
        }
    }

    /// <summary>
    /// Any kind other than Warning, Target or Mean is drawn red and dashed.
    /// </summary>
    private static object MarkerStyle(AiChartMarkerKind kind) => kind switch
    {
        AiChartMarkerKind.Warning => new { color = "#f39c12", width = 1.5, type = "dashed" },
        AiChartMarkerKind.Target => new { color = "#20b486", width = 2, type = "solid" },
        AiChartMarkerKind.Mean => new { color = AxisColor, width = 1.5, type = "dotted" },
        _ => new { color = "#e5486b", width = 1.5, type = "dashed" }
    };

    /// <summary>
    /// "Copy data" puts the chart into a spreadsheet: one tab-separated row per
    /// observation, numbers written in the invariant culture.
    /// </summary>
    private static string ToTsv(AiChart chart)
    {
        // The header uses the axis labels where present, falling back to "x" and "y".
        var text = new StringBuilder();
        text.AppendLine(string.Join('\t',
            ["series", chart.XLabel ?? "x", chart.YLabel ?? "y", "label"]));

        foreach (var series in chart.Series)
        {
            for (var index = 0; index < series.Y.Count; index++)
            {
                // The X cell prefers the series' own X value, then the chart category, then the
                // 1-based position: the third point of a series with neither gives "3".
                var x = series.X is { } xs && index < xs.Count
                    ? Invariant(xs[index])
                    : chart.Categories is { } categories && index < categories.Count
                        ? categories[index]
                        : (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

                var label = series.Labels is { } labels && index < labels.Count
                    ? labels[index] : "";

                // A null Y becomes an empty cell through Invariant, while non-finite values are
                // written as text by the invariant culture.
                text.AppendLine(string.Join('\t',
                    [series.Name, x, Invariant(series.Y[index]), label]));
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// "R" formatting keeps enough digits for the number to read back to the same double, and the
    /// invariant culture keeps the decimal point a dot whatever the user's locale.
    /// </summary>
    private static string Invariant(double? value) =>
        value?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
}
