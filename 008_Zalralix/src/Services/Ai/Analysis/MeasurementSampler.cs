/*
 * Builds a flat, sortable table of numeric metric values from one measurement bundle. Metric
 * references are resolved against the bundle's metric pool first, so a bad reference throws before
 * any measurement is read. Measurements come either from an explicit id list or from the sorted
 * store in pages. Each one is optionally filtered on a field value, where an empty value falls
 * back to the bundle's category defaults, and is then turned into a row of numeric cells with
 * group and order keys. The rows are finally sorted with a comparer that copes with ordering keys
 * of mixed types.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Zalralix.Services.Ai.Tools;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Services.Ai.Analysis;

/// <summary>
/// Reads a measurement bundle into a flat sample, page by page, within the
/// 100 000-row ceiling.
/// </summary>
public sealed partial class MeasurementSampler(
    IMeasurementService measurements,
    ICategoryService? categories = null)
{
    /// <summary>The hard ceiling on rows a sample may read.</summary>
    public const int MaxRows = 100_000;

    /// <summary>
    /// Page size for the paging loop; a page that returns fewer items than this marks the end of
    /// the data.
    /// </summary>
    private const int BatchSize = 1_000;

    /// <summary>Resolves a bundle id to its metadata skeleton, or throws.</summary>
    public async Task<MeasurementBundle> RequireBundle(string bundleId)
        => await measurements.GetMeasurementBundle(bundleId)
            ?? throw new InvalidOperationException(
                $"Measurement bundle '{bundleId}' was not found. Call list_measurement_bundles for valid ids.");

    /// <summary>
    /// Shards a bundle into one flat table of its metric columns.
    /// </summary>
    public async Task<Sample> Load(
        AnalysisScope scope,
        IReadOnlyList<string> metricReferences,
        string? groupBy = null,
        string? orderBy = null,
        CancellationToken cancellationToken = default)
    {
        var bundle = await RequireBundle(scope.BundleId);
        var pool = MeasurementSnapshots.MetricPool(bundle);
        var metrics = metricReferences.Select(reference => ResolveMetric(pool, reference)).ToList();
        var group = string.IsNullOrWhiteSpace(groupBy) ? null : ResolveMetric(pool, groupBy);
        // A blank order-by or the literal "index" leaves order null, so rows keep their
        // measurement index order.
        var order = string.IsNullOrWhiteSpace(orderBy) || orderBy.Equals("index", StringComparison.OrdinalIgnoreCase)
            ? null
            : ResolveMetric(pool, orderBy);
        var filter = string.IsNullOrWhiteSpace(scope.FilterField) ? null : ResolveMetric(pool, scope.FilterField);

        // Group and filter values missing from a measurement fall back to the
        // bundle's category defaults.
        var defaults = categories is null || bundle.CategoryDefaults.Count == 0
            ? (IReadOnlyDictionary<string, string>)new Dictionary<string, string>()
            : await CategoryColumns.ResolveDefaultMetaValues(bundle, categories);

        var rows = new List<SampleRow>();
        var truncated = false;

        if (scope.MeasurementIds is { Count: > 0 } ids)
        {
            // Duplicate ids are removed before the cap is applied, and ids whose measurement
            // lookup returns null are skipped, so there can be fewer rows than ids.
            foreach (var id in ids.Distinct().Take(MaxRows))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var measurement = await measurements
                    .GetCompactMeasurement(bundle.Identifier, id);
                if (measurement is not null)
                    Append(measurement);
            }

            truncated = ids.Count > MaxRows;
        }
        else
        {
            var skip = 0;
            // The cap is checked only before each page is fetched. Measurements rejected by the
            // filter add no rows, so a narrow filter can page through the whole bundle.
            while (rows.Count < MaxRows)
            {
                var count = 0;
                await foreach (var measurement in measurements.GetSortedMeasurements(
                                   bundle, null, true, cancellationToken, skip, BatchSize, null))
                {
                    Append(measurement);
                    count++;
                }

                // For example, 2 350 measurements give pages of 1 000, 1 000 and 350; the third
                // page is short, so the loop stops with skip at 2 000.
                if (count < BatchSize)
                    break;

                skip += count;
            }

            truncated = rows.Count >= MaxRows;
        }

        // Rows with an order key come first, because false sorts before true. They are then
        // ordered by MixedComparer, and Index breaks ties so the order stays stable.
        var ordered = order is null
            ? rows.OrderBy(row => row.Index).ToList()
            : rows
                .OrderBy(row => row.Order is null)
                .ThenBy(row => row.Order, MixedComparer.Instance)
                .ThenBy(row => row.Index)
                .ToList();

        return new Sample(bundle, metrics, group, ordered, truncated);

        void Append(CompactMeasurement measurement)
        {
            // Meta and Data are merged by metric id, ignoring case. When an id repeats, the first
            // entry wins, and Meta entries come before Data entries.
            var values = measurement.Meta.Concat(measurement.Data)
                .GroupBy(data => data.MetricId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(entry => entry.Key, entry => entry.First().Value, StringComparer.OrdinalIgnoreCase);

            // Returns the measurement's own value as trimmed text when it is non-empty; otherwise
            // it falls back to the category default, which may be null.
            string? DefaultFor(Metric field)
            {
                if (values.TryGetValue(field.MetricId, out var own))
                {
                    var text = TextOf(own);
                    if (text is { Length: > 0 }) return text;
                }

                return defaults.GetValueOrDefault(field.MetricId);
            }

            // The filter ignores case and compares against the trimmed FilterEquals. If
            // FilterEquals is null, only rows whose value resolves to null pass.
            if (filter is not null &&
                !string.Equals(DefaultFor(filter), scope.FilterEquals?.Trim(), StringComparison.OrdinalIgnoreCase))
                return;

            // A metric missing from the measurement gives a null cell; a present value is
            // converted through AsNumber.
            double? Cell(Metric metric)
                => values.TryGetValue(metric.MetricId, out var raw)
                    ? MeasurementSnapshots.AsNumber(raw)
                    : null;

            rows.Add(new SampleRow(
                measurement.Identifier ?? string.Empty,
                measurement.Index,
                measurement.Name,
                metrics.Select(Cell).ToArray(),
                group is null ? null : DefaultFor(group),
                order is null ? null : Comparable(values.GetValueOrDefault(order.MetricId))));
        }
    }

    /// <summary>
    /// Resolves a metric reference — metric id first, then readable name or column
    /// header, all case-insensitively.
    /// </summary>
    public static Metric ResolveMetric(IReadOnlyList<Metric> pool, string reference)
    {
        var trimmed = reference.Trim();
        var headers = MeasurementSnapshots.ColumnHeaders(pool);

        // The id pass runs over the whole pool before any name is tried, so an exact id match
        // always beats another metric whose name or header equals the reference.
        for (var index = 0; index < pool.Count; index++)
            if (string.Equals(pool[index].MetricId, trimmed, StringComparison.OrdinalIgnoreCase))
                return pool[index];

        // The headers are read by the same index as the pool, so each header belongs to the metric
        // at that position.
        for (var index = 0; index < pool.Count; index++)
            if (string.Equals(MeasurementSnapshots.ResolveName(pool[index]), trimmed, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(headers[index], trimmed, StringComparison.OrdinalIgnoreCase))
                return pool[index];

        throw new ArgumentException(
            $"The bundle has no metric '{reference}'. Call get_bundle_metrics for its metric ids.");
    }

    /// <summary>
    /// Renders any cell value as text: invariant-culture for numbers and
    /// ISO-8601 round-trip for dates.
    /// </summary>
    public static string? TextOf(object? value)
        => value switch
        {
            null => null,
            string text => text.Trim(),
            DateTime date => date.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset offset => offset.ToString("O", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

    /// <summary>A directly comparable value for order-by and mixed columns.</summary>
    internal static IComparable? Comparable(object? value)
    {
        switch (value)
        {
            case DateTime date:
                return date;
            case DateTimeOffset offset:
                // An offset is converted to a UTC DateTime, so it sorts against plain DateTime
                // keys instead of being grouped as a separate type.
                return offset.UtcDateTime;
        }

        if (MeasurementSnapshots.AsNumber(value) is { } number)
            return number;

        // Strings are parsed as dates only when they match the ISO pattern; any other text stays a
        // string and sorts as text.
        if (value is string text)
            return IsoDate().IsMatch(text.Trim()) &&
                   DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed
                : text;

        // Values that are not dates, numbers or strings have no key, so MixedComparer places them
        // last.
        return null;
    }

    /// <summary>
    /// Matches a year-month-day date with an optional T-or-space time, optional seconds and
    /// fraction, and an optional Z or ±hh:mm offset.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?)?(Z|[+-]\d{2}:\d{2})?$")]
    private static partial Regex IsoDate();

    /// <summary>Orders a mixed sample: present values first, grouped by type.</summary>
    private sealed class MixedComparer : IComparer<IComparable?>
    {
        public static readonly MixedComparer Instance = new();

        public int Compare(IComparable? left, IComparable? right)
        {
            if (left is null || right is null)
                return (left is null).CompareTo(right is null);

            if (left.GetType() != right.GetType())
                return string.CompareOrdinal(left.GetType().Name, right.GetType().Name);

            return left.CompareTo(right);
        }
    }
}
