/*
 * Exposes three assistant tools that each hand a finished chart or table to the presenter taken
 * from the call arguments and return a sentence telling the model what was shown. show_chart and
 * show_table take the data from the model itself, cap its size and reject empty input.
 * plot_measurements loads values through the injected sampler and dispatches on the chart kind to
 * one of the static builders below. It then replaces the builder's title and caption before
 * showing the chart.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Zalralix.Services.Ai.Analysis;
using Zalralix.Services.Ai.Tools;

namespace Zalralix.Services.Ai.Presentation;

/// <summary>Lets the assistant put a chart or a table in the chat instead of describing numbers in prose.</summary>
public sealed class PresentationTools : AiToolset
{
    /// <summary>
    /// The only instance state, used only by plot_measurements to read values from the database.
    /// </summary>
    private readonly MeasurementSampler sampler;

    /// <summary>
    /// Caps series in show_chart and in the trend, scatter and box builders; the bar builder allows
    /// four times this, 96 groups.
    /// </summary>
    private const int MaxSeries = 24;
    /// <summary>
    /// Applied to both the headers and every row in show_table, so cells stay aligned with their
    /// columns.
    /// </summary>
    private const int MaxColumns = 40;
    /// <summary>
    /// Checked only in show_chart, after extra series have been dropped.
    /// </summary>
    private const int MaxPoints = 20000;

    public PresentationTools(MeasurementSampler sampler) => this.sampler = sampler;

    [AiTool("show_chart", "Show a chart", AiToolAccess.Read), Description(
        """
        Shows a chart of data you provide in the chat: bar (categories with one value per series), line (categories or numeric x), scatter (x/y pairs), histogram (bin labels as categories, counts as values) or box (each series is one box, its values raw). Add markers for limits, targets or the mean. For charts of measurement values prefer plot_measurements, which reads the data itself.
        """)]
    private string ShowChart(AIFunctionArguments arguments,
        [Description("bar, line, scatter, histogram or box.")] AiChartKind kind,
        [Description("Short title above the chart.")] string title,
        [Description("The data series.")] AiChartSeries[] series,
        [Description("Category labels of the x axis, for bar, histogram and line charts without numeric x.")] string[]? categories = null,
        [Description("Label of the x axis, with the unit.")] string? xLabel = null,
        [Description("Label of the y axis, with the unit.")] string? yLabel = null,
        [Description("Lines across the chart, e.g. specification limits or the mean.")] AiChartMarker[]? markers = null,
        [Description("One sentence under the chart saying what it shows.")] string? caption = null)
    {
        // An empty series array is rejected before any chart is built or shown.
        if (series.Length == 0)
            throw new ArgumentException("Pass at least one series.");

        // Series past the first MaxSeries are dropped here, so the point check below sees only the
        // kept ones.
        var chart = new AiChart(kind, title, series.Take(MaxSeries).ToList(), categories, xLabel, yLabel, markers, caption);

        if (chart.PointCount > MaxPoints)
            throw new ArgumentException($"The chart has {chart.PointCount} points; at most {MaxPoints} can be shown. Aggregate or sample the data first.");

        // The presenter is reached only after both checks, so a rejected chart is never shown.
        AiToolContext.RequirePresenter(arguments).ShowChart(chart);
        // The enum name is lowercased for the reply, so AiChartKind.Histogram reads "histogram".
        return $"The {kind.ToString().ToLowerInvariant()} chart \"{title}\" is shown to the user.";
    }

    [AiTool("show_table", "Show a table", AiToolAccess.Read), Description(
        """
        Shows a result table in the chat that the user can sort by any column and copy into a spreadsheet. Use it for results with more than a few rows or columns, e.g. statistics per group, outliers or a ranking. Cells are numbers or text; keep numbers as numbers so they sort correctly.
        """)]
    private string ShowTable(AIFunctionArguments arguments,
        [Description("Short title above the table.")] string title,
        [Description("Column headers, with units, e.g. 'Gloss 60° [GU]'.")] string[] columns,
        [Description("The rows; each row has one cell per column.")] JsonElement[][] rows,
        [Description("One sentence under the table saying what it shows.")] string? caption = null)
    {
        // Rows may be empty, but a table needs at least one header.
        if (columns.Length == 0)
            throw new ArgumentException("Pass at least one column.");

        const int MaxRows = 500;

        // Each row is reshaped to exactly min(columns, MaxColumns) cells: short rows are padded
        // with null and long ones cut. With 3 columns, [1, "a"] becomes [1, "a", null]. Cells stay
        // JSON elements, so numbers remain distinguishable from text.
        var table = new List<IReadOnlyList<object?>>(rows.Take(MaxRows).Select(row => (IReadOnlyList<object?>)columns.Take(MaxColumns).Select((_, index) => index < row.Length ? (object?)row[index] : null).ToList()));

        AiToolContext.RequirePresenter(arguments).ShowTable(new AiTable(title, columns.Take(MaxColumns).ToList(), table, caption));

        // The reply reports row truncation, e.g. 750 rows gives "first 500 of 750 rows".
        return rows.Length <= MaxRows ? $"The table \"{title}\" is shown to the user with {rows.Length} rows." : $"The table \"{title}\" is shown with its first {MaxRows} of {rows.Length} rows.";
    }

    [AiTool("plot_measurements", "Plot measurements", AiToolAccess.Read), Description(
        """
        Draws a chart of measurement values straight from the database and shows it in the chat: histogram (distribution of metric), trend (metric over the order of measurement or orderBy, one line per group), scatter (metric against metricY), box (spread of metric per group) or bar (mean of metric per group). Pass lsl/usl to draw specification limits. Covers every measurement in scope. Returns a short description of what was drawn.
        """)]
    private async Task<string> Plot(AIFunctionArguments arguments,
        [Description("Id of the bundle, from the application state or list_measurement_bundles.")] string bundleId,
        [Description("histogram, trend, scatter, box or bar.")] string kind,
        [Description("Metric id or name to plot (the x of a scatter).")] string metric,
        [Description("Second metric, the y of a scatter.")] string? metricY = null,
        [Description("Field to split by: one series per value for trend and scatter, one box or bar per value for box and bar.")] string? groupBy = null,
        [Description("Field to order a trend by, e.g. a date column; omit for the stored order.")] string? orderBy = null,
        [Description("Number of histogram bins (1-200); omit to choose automatically.")] int? bins = null,
        [Description("Lower specification limit to draw.")] double? lsl = null,
        [Description("Upper specification limit to draw.")] double? usl = null,
        [Description("Only these measurements, e.g. the user's selection. Omit for the whole bundle.")] string[]? measurementIds = null,
        [Description("Only measurements where this field has the value filterEquals.")] string? filterField = null,
        [Description("The value filterField must have.")] string? filterEquals = null,
        [Description("Title of the chart; omit for a generated one.")] string? title = null,
        CancellationToken cancellationToken = default)
    {
        // The presenter is fetched before the sample is loaded.
        var presenter = AiToolContext.RequirePresenter(arguments);
        // The scope filters the load and later supplies the caption through Describe.
        var scope = new AnalysisScope(bundleId, measurementIds, filterField, filterEquals);
        // Normalised so " Trend " matches "trend"; the error for an unknown kind still quotes the
        // raw text.
        var chartKind = kind.Trim().ToLowerInvariant();

        // Checked before the load, because the builders read a second metric only for scatter.
        if (chartKind is "scatter" && string.IsNullOrWhiteSpace(metricY))
            throw new ArgumentException("A scatter plot needs metricY.");

        // Order matters: index 0 is the x metric and index 1 is metricY, matching Values[0] and
        // Values[1] in the builders. Other kinds ignore metricY.
        IReadOnlyList<string> metrics = chartKind is "scatter" ? [metric, metricY!] : [metric];
        // An unknown kind is rejected only by the switch below, after this load.
        var sample = await sampler.Load(scope, metrics, groupBy, orderBy, cancellationToken);
        var label = Axis(sample.Metrics[0]);
        // Histogram and scatter put the metric on the x axis, so limits become vertical lines
        // there. Trend, box and bar put it on y.
        var limits = Limits(lsl, usl, chartKind is "histogram" or "scatter" ? AiChartAxis.X : AiChartAxis.Y);

        var chart = chartKind switch
        {
            "histogram" => Histogram(sample, bins, label, limits),
            "trend" => Trend(sample, label, orderBy, limits),
            "scatter" => Scatter(sample, label, Axis(sample.Metrics[1]), limits),
            "box" => Box(sample, label, limits),
            "bar" => Bar(sample, label, limits),
            _ => throw new ArgumentException($"Unknown chart kind '{kind}'. Use histogram, trend, scatter, box or bar.")
        };

        // An empty chart produces a reply rather than an exception, and nothing is shown.
        if (chart.PointCount == 0)
            return $"Nothing to plot: no measurement in scope ({scope.Describe(sample.Rows.Count)}) has a numeric value of {metric}.";

        // The title is replaced only when one was passed. The caption always becomes the scope
        // description, with " (first 100,000)" appended when the sample was truncated.
        chart = chart with { Title = title ?? chart.Title, Caption = scope.Describe(sample.Rows.Count) + (sample.Truncated ? $" (first {100000:N0})" : string.Empty) };
        presenter.ShowChart(chart);
        return $"Shown: {chart.Title}, {chart.Series.Count} series, {chart.PointCount} values ({chart.Caption}).";
    }

    /// <summary>
    /// Uses every row's value of the first metric, ignoring groups.
    /// </summary>
    private static AiChart Histogram(Sample sample, int? bins, string label, IReadOnlyList<AiChartMarker> markers)
    {
        var values = sample.Values(0);
        var columns = Statistics.Histogram(values, bins);
        // Bin labels read "From – To", trimmed to at most three decimals, so 2.500 prints as
        // "2.5".
        var categories = columns.Select(bin => Format(bin.From) + " – " + Format(bin.To)).ToList();
        var describe = Statistics.Describe(values);
        // The mean marker is appended after the limit markers, and only when Describe returns a
        // result.
        var all = describe == null ? markers : [.. markers, new AiChartMarker("x̄", MeasurementAnalysisTools.Round(describe.Mean), AiChartAxis.X, AiChartMarkerKind.Mean)];

        // A single series: counts as y and bin midpoints as x, so a 10–12 bin sits at 11. The
        // labels travel with the points, which is why Categories is null.
        return new AiChart(
            AiChartKind.Histogram,
            "Distribution of " + MeasurementAnalysisTools.Name(sample.Metrics[0]),
            [new AiChartSeries("Count", columns.Select(bin => (double?)bin.Count).ToList(), columns.Select(bin => (double?)MeasurementAnalysisTools.Round((bin.From + bin.To) / 2)).ToList(), categories)],
            Categories: null,
            XLabel: label,
            YLabel: "Count",
            Markers: all);
    }

    /// <summary>
    /// Builds one line per group, up to MaxSeries.
    /// </summary>
    private static AiChart Trend(Sample sample, string label, string? orderBy, IReadOnlyList<AiChartMarker> markers)
    {
        var series = sample.Groups().Take(MaxSeries).Select(group =>
        {
            // Rows without a value are dropped first, so x is the 1-based position among the
            // remaining rows. Rows 0, 2 and 3 with values plot at 1, 2 and 3.
            var rows = group.Rows.Where(row => row.Values[0] is not null).ToList();
            return new AiChartSeries(group.Name,
                rows.Select(row => row.Values[0]).ToList(),
                rows.Select((_, index) => (double?)index + 1).ToList(),
                rows.Select(row => row.Name ?? $"#{row.Index}").ToList())
            { MeasurementIds = rows.Select(row => row.Id).ToList() };
        }).ToList();

        return new AiChart(AiChartKind.Line,
            MeasurementAnalysisTools.Name(sample.Metrics[0]) + " over " + (string.IsNullOrWhiteSpace(orderBy) ? "measurement order" : orderBy),
            series, Categories: null, XLabel: "Measurement", YLabel: label, Markers: markers);
    }

    /// <summary>
    /// y values come from the second metric and x values from the first, matching the "Y against X"
    /// title.
    /// </summary>
    private static AiChart Scatter(Sample sample, string xLabel, string yLabel, IReadOnlyList<AiChartMarker> markers)
    {
        var series = sample.Groups().Take(MaxSeries).Select(group =>
        {
            // A row is plotted only when both metrics have values.
            var rows = group.Rows.Where(row => row.Values[0] is not null && row.Values[1] is not null).ToList();
            return new AiChartSeries(group.Name,
                rows.Select(row => row.Values[1]).ToList(),
                rows.Select(row => row.Values[0]).ToList(),
                rows.Select(row => row.Name ?? $"#{row.Index}").ToList())
            { MeasurementIds = rows.Select(row => row.Id).ToList() };
        }).ToList();

        return new AiChart(AiChartKind.Scatter,
            MeasurementAnalysisTools.Name(sample.Metrics[1]) + " against " + MeasurementAnalysisTools.Name(sample.Metrics[0]),
            series, Categories: null, XLabel: xLabel, YLabel: yLabel, Markers: markers);
    }

    /// <summary>
    /// Each group becomes one box of raw values, and its name doubles as the category label.
    /// </summary>
    private static AiChart Box(Sample sample, string label, IReadOnlyList<AiChartMarker> markers)
    {
        var series = sample.Groups().Take(MaxSeries).Select(group => new AiChartSeries(group.Name, sample.Values(0, group.Rows).Select(value => (double?)value).ToList())).ToList();

        return new AiChart(AiChartKind.Box,
            "Spread of " + MeasurementAnalysisTools.Name(sample.Metrics[0]),
            series, Categories: series.Select(entry => entry.Name).ToList(),
            XLabel: sample.GroupField is null ? null : MeasurementAnalysisTools.Name(sample.GroupField), YLabel: label, Markers: markers);
    }

    private static AiChart Bar(Sample sample, string label, IReadOnlyList<AiChartMarker> markers)
    {
        // The cap is applied before empty groups are removed, so fewer than 96 bars can appear
        // even when more groups have values.
        var groups = sample.Groups().Take(MaxSeries * 4).Select(group => (group.Name, Values: sample.Values(0, group.Rows))).Where(group => group.Values.Count > 0).ToList();

        return new AiChart(AiChartKind.Bar,
            "Mean " + MeasurementAnalysisTools.Name(sample.Metrics[0]),
            [new AiChartSeries("Mean", groups.Select(group => (double?)MeasurementAnalysisTools.Round(group.Values.Average())).ToList())],
            Categories: groups.Select(group => group.Name).ToList(),
            XLabel: sample.GroupField is null ? null : MeasurementAnalysisTools.Name(sample.GroupField), YLabel: label, Markers: markers);
    }

    /// <summary>
    /// Yields zero, one or two limit markers, always with LSL before USL.
    /// </summary>
    private static IReadOnlyList<AiChartMarker> Limits(double? lsl, double? usl, AiChartAxis axis) => [.. (lsl is null ? [] : new[] { new AiChartMarker("LSL", (double)lsl, axis, AiChartMarkerKind.Limit) }), .. (usl is null ? [] : new[] { new AiChartMarker("USL", (double)usl, axis, AiChartMarkerKind.Limit) })];

    private static string Axis(Schema.Metric metric)
    {
        var unit = MeasurementAnalysisTools.Unit(metric);
        // Produces "Name [unit]", or just the name when the unit is null or empty.
        return string.IsNullOrEmpty(unit) ? MeasurementAnalysisTools.Name(metric) : MeasurementAnalysisTools.Name(metric) + " [" + unit + "]";
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in bin labels regardless of locale.
    /// </summary>
    private static string Format(double value) => MeasurementAnalysisTools.Round(value).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
