/*
 * Exposes read-only AI tools that run statistics over a bundle's stored measurements: per-metric
 * summaries, histograms, outliers, pairwise correlation, trends, process capability and
 * condition-based search. Each tool builds an AnalysisScope from the bundle id, optional
 * measurement ids and an optional field filter. It asks the shared MeasurementSampler to load the
 * requested metrics, optionally grouped or ordered, and passes the loaded values to Statistics.
 * Results are rounded to six significant digits through Round. Metric names and units come from
 * MeasurementSnapshots and NumericConversion, so answers label metrics the same way the rest of
 * the agent does.
 */
using System.ComponentModel;
using Schema;
using Zalralix.Services.Ai.Tools;
using Zalralix.Helpers;

namespace Zalralix.Services.Ai.Analysis;

/// <summary>
/// Statistical analysis of stored measurements: descriptive statistics, distributions, correlation, trends
/// and outliers. The <see cref="MeasurementSampler"/> does the loading; this computes.
/// </summary>
public sealed class MeasurementAnalysisTools : AiToolset
{
    /// <summary>
    /// Cap on how many metrics describe_metrics loads; an explicit list or the bundle's numeric
    /// metrics is cut to the first 40.
    /// </summary>
    const int MaxMetrics = 40;
    /// <summary>
    /// Cap for get_correlation; the pair count grows quadratically, so 12 metrics give at most 66
    /// pairs.
    /// </summary>
    const int MaxCorrelationMetrics = 12;

    /// <summary>
    /// Parameter descriptions shared by several tools, so the scope parameters read the same to the
    /// model in every tool.
    /// </summary>
    const string BundleDescription = "Id of the bundle, from the application state or list_measurement_bundles.";
    const string IdsDescription = "Only these measurements, e.g. the user's selection. Omit for the whole bundle.";
    const string FilterFieldDescription = "Only measurements where this field (metric id, e.g. Meta_Project"
        + " or a category) has the value filterEquals.";
    const string FilterEqualsDescription = "The value filterField must have (compared without letter case).";
    const string GroupByDescription = "Field (metric id, e.g. a category, operator or sample field) to compute the result per group of. Omit for one result.";

    /// <summary>
    /// The only state, shared by every tool; it resolves bundles and loads the rows and values each
    /// tool computes on.
    /// </summary>
    MeasurementSampler sampler;

    public MeasurementAnalysisTools(MeasurementSampler sampler) =>
        this.sampler = sampler;

    /// <summary>
    /// Without a metric list, loads every Decimal metric of the bundle, up to MaxMetrics. It then
    /// builds one GroupSummary per group from the sampler. Metrics with no values in a group are
    /// left out of that group, because Summarize returns null for them and OfType drops the nulls.
    /// </summary>
    [AiTool("describe_metrics", "Describe metrics", AiToolAccess.Read),
     Description("Descriptive statistics of numeric metrics over every measurement in scope: count, mean, standard deviation, min, " +
                 "quartiles, median, max and coefficient of variation; optionally per group (groupBy) to compare e.g. projects, samples or " +
                 "operators. Use it for averages, spread and comparisons between groups.")]
    async Task<DescribeResult> Describe(
        [Description(BundleDescription)] string bundleId,
        [Description("Metric ids or names. Omit for every numeric metric of the bundle (up to 40).")] string[]? metrics = null,
        [Description(GroupByDescription)] string? groupBy = null,
        [Description(IdsDescription)] string[]? measurementIds = null,
        [Description(FilterFieldDescription)] string? filterField = null,
        [Description(FilterEqualsDescription)] string? filterEquals = null,
        CancellationToken cancellationToken = default)
    {
        // Builds the scope first so that scope.Describe can report how many rows were in scope
        // alongside the result.
        var scope = new AnalysisScope(bundleId, measurementIds, filterField, filterEquals);
        // An empty array counts as omitted, just like null, and falls back to the numeric metrics.
        var wanted = metrics is { Length: > 0 } ? metrics as IReadOnlyList<string> : await NumericMetrics(bundleId);
        var sample = await sampler.Load(scope, wanted.Take(MaxMetrics).ToList(), groupBy, null, cancellationToken);
        var groups = sample.Groups().Select(group => new GroupSummary(group.Name, group.Rows.Count,
            sample.Metrics.Select((metric, index) => Summarize(metric, sample.Values(index, group.Rows)))
                  .OfType<MetricSummary>().ToList())).ToList();
        // GroupField is null when no groupBy was given; the result then carries a single group.
        return new DescribeResult(bundleId, scope.Describe(sample.Rows.Count), sample.Truncated, sample.GroupField?.MetricId, groups);
    }

    /// <summary>
    /// Loads one metric with no grouping or ordering. The values are binned by
    /// Statistics.Histogram, which picks the bin count when bins is null, and each bin edge is
    /// rounded like the other statistics.
    /// </summary>
    [AiTool("get_histogram", "Compute a distribution", AiToolAccess.Read)]
    [Description("The distribution of one metric as equal-width bins with their counts, plus its summary statistics. " +
                 "To show the histogram to the user, use plot_measurements with kind histogram instead.")]
    async Task<HistogramResult> Histogram(
        [Description(BundleDescription)] string bundleId,
        [Description("Metric id or name.")] string metric,
        [Description("Number of bins (1-200). Omit to choose by the number of values.")] int? bins = null,
        [Description(IdsDescription)] string[]? measurementIds = null,
        [Description(FilterFieldDescription)] string? filterField = null,
        [Description(FilterEqualsDescription)] string? filterEquals = null,
        CancellationToken cancellationToken = default)
    {
        var scope = new AnalysisScope(bundleId, measurementIds, filterField, filterEquals);
        var sample = await sampler.Load(scope, new[] { metric }, null, null, cancellationToken);
        var values = sample.Values(0);
        return new HistogramResult(Name(sample.Metrics[0]), Unit(sample.Metrics[0]), scope.Describe(sample.Rows.Count),
                                   Summarize(sample.Metrics[0], values)!,
                                   Statistics.Histogram(values, bins).Select(bin => new HistogramBin(Round(bin.From), Round(bin.To), bin.Count)).ToList());
    }

    /// <summary>
    /// Fences are Q1 − k·IQR and Q3 + k·IQR for iqr, or mean ± k·sd for zscore. For example, Q1 10,
    /// Q3 14 and k 1.5 give fences 4 and 20. A value of 24 then scores (24 − 14) / 4 = 2.5. Any
    /// method name other than zscore, compared without case, falls back to iqr.
    /// </summary>
    [AiTool("find_outliers", "Find outliers", AiToolAccess.Read)]
    [Description("Finds measurements whose value of a metric lies unusually far from the rest: method iqr (outside the quartiles by " +
                 "threshold × IQR, default 1.5, robust) or zscore (more than threshold standard deviations from the mean, default 3). " +
                 "Returns the fences and the outliers, most extreme first.")]
    async Task<OutlierResult> Outliers(
        [Description(BundleDescription)] string bundleId,
        [Description("Metric id or name.")] string metric,
        [Description("iqr (default) or zscore.")] string method = "iqr",
        [Description("Fence width: the IQR factor for iqr, the number of standard deviations for zscore.")] double? threshold = null,
        [Description("Maximum number of outliers to return (1-200).")] int limit = 50,
        [Description(IdsDescription)] string[]? measurementIds = null,
        [Description(FilterFieldDescription)] string? filterField = null,
        [Description(FilterEqualsDescription)] string? filterEquals = null,
        CancellationToken cancellationToken = default)
    {
        var scope = new AnalysisScope(bundleId, measurementIds, filterField, filterEquals);
        var sample = await sampler.Load(scope, new[] { metric }, null, null, cancellationToken);
        var values = sample.Values(0);
        // An empty scope or a metric without numeric values fails here instead of producing fences
        // from no data.
        var distribution = Statistics.Describe(values) ?? throw new InvalidOperationException($"No measurement in scope has a numeric value of {metric}.");
        var useZScore = method.Equals("zscore", StringComparison.OrdinalIgnoreCase);
        // The default fence width depends on the method: 3 standard deviations for zscore, 1.5 ×
        // IQR for iqr.
        var limitIsIqr = threshold ?? (useZScore ? 3 : 1.5);
        var (lower, upper) = useZScore
            ? (distribution.Mean - limitIsIqr * distribution.StandardDeviation, distribution.Mean + limitIsIqr * distribution.StandardDeviation)
            : (distribution.Q1 - limitIsIqr * distribution.InterquartileRange, distribution.Q3 + limitIsIqr * distribution.InterquartileRange);
        // The distance from the centre is divided by this spread to give the score; a zero spread
        // yields score 0 instead of a division by zero.
        var spread = useZScore ? distribution.StandardDeviation : distribution.InterquartileRange;
        // Rows with no value for the metric are skipped, because the pattern only matches a
        // present value.
        var outliers = sample.Rows.Where(row => row.Values[0] is { } value && (value < lower || value > upper))
            .Select(row =>
            {
                var value = row.Values[0]!.Value;
                // For iqr, distances are measured from the nearer quartile rather than from the
                // median, so a low outlier gets a negative score. With mean 50, sd 5 and k 3, the
                // value 30 gets distance −20 and score −4.
                var distance = value < lower ? value - (useZScore ? distribution.Mean : distribution.Q1) : value - (useZScore ? distribution.Mean : distribution.Q3);
                return new Outlier(row.Id, row.Index, row.Name, Round(value), spread > 0 ? Round(distance / spread) : 0);
            })
            .OrderByDescending(outlier => Math.Abs(outlier.Score))
            .ToList();
        return new OutlierResult(Name(sample.Metrics[0]), Unit(sample.Metrics[0]), useZScore ? $"zscore > {limitIsIqr}" : $"iqr × {limitIsIqr}",
                                 Round(lower), Round(upper), values.Count, outliers.Count, outliers.Take(Math.Clamp(limit, 1, 200)).ToList());
    }

    /// <summary>
    /// Each pair uses only the rows where both metrics have a value, so pairs can have different
    /// counts. A null coefficient is kept with its count rather than dropped.
    /// </summary>
    [AiTool("get_correlation", "Correlate metrics", AiToolAccess.Read)]
    [Description("Pearson correlation between metrics over the measurements that have both values: every pair of up to 12" +
                 " metrics. With exactly two metrics it also returns the linear fit (second = slope × first + intercept, with R²). " +
                 "Correlation is not causation; say so when it matters.")]
    async Task<CorrelationResult> Correlation(
        [Description(BundleDescription)] string bundleId,
        [Description("Two or more metric ids or names.")] string[] metrics,
        [Description(IdsDescription)] string[]? measurementIds = null,
        [Description(FilterFieldDescription)] string? filterField = null,
        [Description(FilterEqualsDescription)] string? filterEquals = null,
        CancellationToken cancellationToken = default)
    {
        // The check runs on the caller's array before truncation; names beyond the twelfth are
        // silently ignored.
        if (metrics.Length < 2)
            throw new ArgumentException("Pass at least two metrics.");
        var scope = new AnalysisScope(bundleId, measurementIds, filterField, filterEquals);
        var sample = await sampler.Load(scope, metrics.Take(MaxCorrelationMetrics).ToList(), null, null, cancellationToken);
        var pairs = new List<CorrelationPair>();
        for (var first = 0; first < sample.Metrics.Count; first++)
            for (var second = first + 1; second < sample.Metrics.Count; second++)
            {
                var pairsOfValues = Pairs(sample, first, second);
                pairs.Add(new CorrelationPair(Name(sample.Metrics[first]), Name(sample.Metrics[second]),
                                              Statistics.Correlation(pairsOfValues) is { } coefficient ? Round(coefficient) : null, pairsOfValues.Count));
            }
        // A fit is only attempted when exactly two metrics were loaded. With more metrics no fit
        // is given, because it would be unclear which metric is x. With two metrics, X is the
        // first and Y the second.
        var fit = sample.Metrics.Count == 2 && Statistics.Fit(Pairs(sample, 0, 1)) is { } line
            ? new LinearFit(Round(line.Slope), Round(line.Intercept), Round(line.RSquared), line.Count) : null;
        return new CorrelationResult(scope.Describe(sample.Rows.Count), pairs, fit);
    }

    /// <summary>
    /// The sampler does the ordering through orderBy. Each group's values are then fitted against
    /// their position 0, 1, 2, …, so the slope is a change per measurement and not per unit of
    /// time.
    /// </summary>
    [AiTool("get_trend", "Analyse a trend", AiToolAccess.Read)]
    [Description("Whether a metric drifts over the order of measurement: the linear slope per measurement with R², and the mean of the " +
                 "first and the last fifth of the values. Orders by the stored index, or by a field such as a date or time column (orderBy). " +
                 "Optionally per group.")]
    async Task<TrendResult> Trend(
        [Description(BundleDescription)] string bundleId,
        [Description("Metric id or name.")] string metric,
        [Description("Field to order by, e.g. a date column; omit or 'index' for the stored order.")] string? orderBy = null,
        [Description(GroupByDescription)] string? groupBy = null,
        [Description(IdsDescription)] string[]? measurementIds = null,
        [Description(FilterFieldDescription)] string? filterField = null,
        [Description(FilterEqualsDescription)] string? filterEquals = null,
        CancellationToken cancellationToken = default)
    {
        var scope = new AnalysisScope(bundleId, measurementIds, filterField, filterEquals);
        var sample = await sampler.Load(scope, new[] { metric }, groupBy, orderBy, cancellationToken);
        // Groups with fewer than two values are dropped, since no line or head/tail comparison can
        // be drawn from a single value.
        var groups = sample.Groups().Select(group => (Key: group.Name, Values: (IReadOnlyList<double>)sample.Values(0, group.Rows)))
            .Where(group => group.Values.Count >= 2).Select(group =>
            {
                var line = Statistics.Fit(group.Values.Select((value, index) => (X: (double)index, Y: value)).ToList());
                // Head and tail each take a fifth of the values, at least one. Twelve values give
                // 2 at each end, and three values give 1, so the first and last value are
                // compared. With very few values the head and tail can overlap.
                var head = Math.Max(1, group.Values.Count / 5);
                var first = group.Values.Take(head).Average();
                var last = group.Values.TakeLast(head).Average();
                // The percent change is relative to the absolute first mean. It is left null when
                // that mean is practically zero, instead of dividing by it. For example, a first
                // mean of 4 and a last mean of 5 give a change of 1 and 25 %.
                return new TrendGroup(group.Key, group.Values.Count, line is null ? null : Round(line.Slope), line is null ? null : Round(line.RSquared),
                                      Round(first), Round(last), Round(last - first), Math.Abs(first) < 1e-12 ? null : Round((last - first) / Math.Abs(first) * 100));
            }).ToList();
        return new TrendResult(Name(sample.Metrics[0]), Unit(sample.Metrics[0]), orderBy ?? "index", scope.Describe(sample.Rows.Count), groups);
    }

    /// <summary>
    /// Both limits are checked before anything is loaded. Each group is ordered by orderBy, because
    /// the within sigma comes from the moving range of consecutive values and so depends on that
    /// order.
    /// </summary>
    [AiTool("get_process_capability", "Compute process capability", AiToolAccess.Read)]
    [Description("Process capability of a metric against specification limits (one or both): Cp/Cpk from the within sigma (moving range of " +
                 "consecutive measurements), Pp/Ppk from the overall sigma, the count outside each limit and the expected parts per million " +
                 "outside under a normal distribution. Common reading: Cpk ≥ 1.33 capable, 1.0-1.33 marginal, below 1.0 not capable. Take the " +
                 "limits from the user or get_table_tolerances; never invent them.")]
    async Task<CapabilityResult> Capability(
        [Description(BundleDescription)] string bundleId,
        [Description("Metric id or name.")] string metric,
        [Description("Lower specification limit, in the metric's unit as stored.")] double? lsl = null,
        [Description("Upper specification limit, in the metric's unit as stored.")] double? usl = null,
        [Description(GroupByDescription)] string? groupBy = null,
        [Description("Field to order by for the moving range, e.g. a date column; omit for the stored order.")] string? orderBy = null,
        [Description(IdsDescription)] string[]? measurementIds = null,
        [Description(FilterFieldDescription)] string? filterField = null,
        [Description(FilterEqualsDescription)] string? filterEquals = null,
        CancellationToken cancellationToken = default)
    {
        if (lsl is null && usl is null)
            throw new ArgumentException("Pass lsl, usl or both. Ask the user for the specification limits or read them with get_table_tolerances.");
        // Lifted comparison on nullable values is false when either side is null, so this only
        // rejects a pair where both limits are given and lsl is not below usl.
        if (lsl >= usl)
            throw new ArgumentException("lsl must be below usl.");
        var scope = new AnalysisScope(bundleId, measurementIds, filterField, filterEquals);
        var sample = await sampler.Load(scope, new[] { metric }, groupBy, orderBy, cancellationToken);
        var groups = sample.Groups().Select(group =>
        {
            // Assess receives the unrounded capability, so its thresholds are applied to exact
            // indices rather than the six-digit copies in the result.
            var capability = Statistics.ProcessCapability(sample.Values(0, group.Rows), lsl, usl);
            return new CapabilityGroup(group.Name, capability is null ? null : RoundCapability(capability), Assess(capability));
        }).ToList();
        return new CapabilityResult(Name(sample.Metrics[0]), Unit(sample.Metrics[0]), lsl, usl, scope.Describe(sample.Rows.Count), groups);
    }

    /// <summary>
    /// Conditions are ANDed per row. matched counts every matching row, and only the rows returned
    /// are limited to 1-500. Each row's values are returned in condition order, rounded, with empty
    /// values kept as null.
    /// </summary>
    [AiTool("find_measurements", "Find measurements", AiToolAccess.Read)]
    [Description("Finds the measurements whose values meet all conditions, e.g. gloss below 80 and haze above 10, over the whole bundle. " +
                 "Returns how many match and the first rows with the condition metrics. To point the user at them, pass the ids to select_measurements.")]
    async Task<FoundMeasurements> Find(
        [Description(BundleDescription)] string bundleId,
        [Description("Conditions that must all hold.")] MetricCondition[] conditions,
        [Description("Maximum number of rows to return (1-500); matched counts all.")] int limit = 100,
        [Description(IdsDescription)] string[]? measurementIds = null,
        [Description(FilterFieldDescription)] string? filterField = null,
        [Description(FilterEqualsDescription)] string? filterEquals = null,
        CancellationToken cancellationToken = default)
    {
        if (conditions.Length == 0)
            throw new ArgumentException("Pass at least one condition.");
        // Building the tests first rejects an unknown operator before any data is loaded. A
        // missing value or value2 is only detected when a test runs on a row.
        var tests = conditions.Select(Test).ToList();
        var sample = await sampler.Load(new AnalysisScope(bundleId, measurementIds, filterField, filterEquals),
                                        conditions.Select(condition => condition.Metric).ToList(), null, null, cancellationToken);
        // Each test is applied to the row value at the same position as its condition in the
        // metric list passed to Load. A metric used in two conditions is therefore loaded twice,
        // once for each position.
        var matched = sample.Rows.Where(row => tests.Select((test, index) => test(row.Values[index])).All(passed => passed)).ToList();
        return new FoundMeasurements(bundleId, matched.Count, sample.Rows.Count, MeasurementSnapshots.ColumnHeaders(sample.Metrics),
                                     matched.Take(Math.Clamp(limit, 1, 500))
                                            .Select(row => new MeasurementRow(row.Id, row.Index, row.Name,
                                                                              row.Values.Select(value => value is { } number ? (object)Round(number) : null).ToList())).ToList());
    }

    /// <summary>
    /// Requires the bundle to exist through the sampler, then keeps the ids of the metrics that
    /// IsNumeric accepts, in bundle order.
    /// </summary>
    async Task<IReadOnlyList<string>> NumericMetrics(string bundleId) =>
        (await sampler.RequireBundle(bundleId)).Metrics.Where(IsNumeric).Select(metric => metric.MetricId).ToList();

    /// <summary>True for the metrics whose values are numbers.</summary>
    public static bool IsNumeric(Schema.Metric metric) =>
        metric.DataType is DataTypes.Decimal;

    /// <summary>The test of one condition on one value.</summary>
    static Func<double?, bool> Test(MetricCondition condition)
    {
        // The bound is read when the test runs rather than when it is built, so the message names
        // the condition and the missing parameter.
        double Required(double? value, string name) => value ?? throw new ArgumentException($"Condition on {condition.Metric}: {condition.Op} needs {name}.");
        // Matching trims the operator and ignores case, so " NotEmpty " matches notempty. Lifted
        // comparisons are false for an empty value, so every operator except empty rejects rows
        // that lack the metric, including ne and outside. eq and ne use a 1e-9 tolerance instead
        // of exact floating-point equality.
        return condition.Op.Trim().ToLowerInvariant() switch
        {
            "lt" or "<" => value => value < Required(condition.Value, "value"),
            "le" or "<=" => value => value <= Required(condition.Value, "value"),
            "gt" or ">" => value => value > Required(condition.Value, "value"),
            "ge" or ">=" => value => value >= Required(condition.Value, "value"),
            "eq" or "==" or "=" => value => value is { } number && Math.Abs(number - Required(condition.Value, "value")) < 1e-9,
            "ne" or "!=" => value => value is { } number && Math.Abs(number - Required(condition.Value, "value")) >= 1e-9,
            "between" => value => value >= Required(condition.Value, "value") && value <= Required(condition.Value2, "value2"),
            "outside" => value => value < Required(condition.Value, "value") || value > Required(condition.Value2, "value2"),
            "empty" => value => value is null,
            "notempty" => value => value is not null,
            _ => throw new ArgumentException($"Unknown condition '{condition.Op}'. Use lt, le, gt, ge, eq, ne, between, outside, empty or notEmpty."),
        };
    }

    /// <summary>The pairs of two metrics' values over the rows that have both.</summary>
    static List<(double X, double Y)> Pairs(Sample sample, int first, int second) =>
        sample.Rows.Where(row => row.Values[first] is not null && row.Values[second] is not null)
              .Select(row => (X: row.Values[first]!.Value, Y: row.Values[second]!.Value)).ToList();

    /// <summary>Summarizes one metric's values, rounded for the answer.</summary>
    static MetricSummary? Summarize(Schema.Metric metric, IReadOnlyCollection<double> values)
    {
        // Statistics.Describe returns null for no usable values; the summary is then null so that
        // callers can drop or flag the metric.
        if (Statistics.Describe(values) is not { } distribution)
            return null;
        // The coefficient of variation stays null when Statistics cannot give one.
        return new MetricSummary(Name(metric), Unit(metric), distribution.Count, Round(distribution.Mean), Round(distribution.StandardDeviation),
                                 Round(distribution.Min), Round(distribution.Q1), Round(distribution.Median), Round(distribution.Q3), Round(distribution.Max),
                                 distribution.CoefficientOfVariation is { } coefficient ? Round(coefficient) : null);
    }

    /// <summary>
    /// Builds a rounded copy with a with-expression, leaving optional indices null when they were
    /// not computed. Counts are not touched, and the expected ppm is rounded to one decimal place
    /// instead of six significant digits.
    /// </summary>
    static Capability RoundCapability(Capability capability) => capability with
    {
        Mean = Round(capability.Mean), OverallSigma = Round(capability.OverallSigma),
        WithinSigma = capability.WithinSigma is { } sigma ? Round(sigma) : null,
        Cp = capability.Cp is { } cp ? Round(cp) : null, Cpk = capability.Cpk is { } cpk ? Round(cpk) : null,
        Pp = capability.Pp is { } pp ? Round(pp) : null, Ppk = capability.Ppk is { } ppk ? Round(ppk) : null,
        ExpectedPpmOutside = Math.Round(capability.ExpectedPpmOutside, 1)
    };

    /// <summary>A short reading of the capability, watching the sample size.</summary>
    internal static string? Assess(Capability? capability)
    {
        // Zero overall spread is reported on its own, before any index is read. Every index would
        // be missing in that case, and the message would otherwise wrongly say there were not
        // enough values.
        if (capability is not null && capability.OverallSigma == 0)
            return $"No spread: all {capability.Count} values are equal, so no capability index can be computed; " +
                   $"{capability.BelowLower + capability.AboveUpper} of them lie outside the specification.";
        // A null capability, or one with neither Cpk nor Ppk, leads to the "not enough values"
        // reading.
        var assessment = capability?.Cpk ?? capability?.Ppk; // The within-sigma index is the standard one; fall back to the overall.
        // The bands match the tool description: 1.4 reads Capable, 1.2 Marginal and 0.9 Not
        // capable. When Cpk is missing, the same bands are applied to Ppk.
        var reading = assessment is null ? "Not enough values to compute." : assessment.Value switch
        {
            >= 1.33 => "Capable (Cpk ≥ 1.33).",
            >= 1.0 => "Marginal (1.0 ≤ Cpk < 1.33).",
            _ => "Not capable (Cpk < 1.0).",
        };
        // The small-sample warning is added to any reading when fewer than 30 values were used,
        // including the case where no index could be computed.
        return reading + (capability is { Count: < 30 } ? " Fewer than 30 values: treat the indices as rough estimates." : string.Empty);
    }

    /// <summary>A metric's name, resolved like the agent context titles it.</summary>
    public static string Name(Schema.Metric metric) => MeasurementSnapshots.ResolveName(metric);

    /// <summary>A metric's unit as the user reads its values, never the catalogue memory unit.</summary>
    public static string Unit(Schema.Metric metric) => NumericConversion.DataUnit(metric);

    /// <summary>Six significant digits are plenty for a statistic and keep the answer readable.</summary>
    public static double Round(double value) =>
        double.IsFinite(value) ? double.Parse(value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture) : 0;
}
