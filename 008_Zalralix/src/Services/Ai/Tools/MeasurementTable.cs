using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Schema;

namespace Zalralix.Services.Ai.Tools;

/// <summary>A page of a table's rows, with the column headers the row values follow.</summary>
public sealed record MeasurementTable(string BundleId, int Total, int Skip, IReadOnlyList<string> Columns, IReadOnlyList<MeasurementRow> Rows);

/// <summary>Statistics of one metric over a table's measurements.</summary>
public sealed record MetricStatistics(string Metric, string Unit, int Count, double Min, double Max, double Mean, double StandardDeviation);

/// <summary>A table without its measurements: name, totals and a <see cref="MetricStatistics"/> per metric, text columns aside.</summary>
public sealed record TableSummary(string BundleId, string Name, int Total, IReadOnlyList<MetricStatistics> Metrics, IReadOnlyList<string> TextColumns);

/// <summary>
/// Row values are matched to headers by position only, so headers and rows must be built from the
/// same metric pool.
/// </summary>
public static class MeasurementSnapshots
{
    /// <summary>
    /// A bundle without an identifier gets an empty id rather than null.
    /// </summary>
    public static BundleSnapshot ToSnapshot(this MeasurementBundle bundle)
        => new(bundle.Identifier ?? string.Empty, bundle.Name, bundle.LastAccessed, bundle.Metrics.Count);

    public static MetricSnapshot ToSnapshot(this Metric metric)
        => new(metric.MetricId, ResolveName(metric), metric.Unit);

    /// <summary>The bundle's metric pool: Meta followed by Metrics, so the Meta metrics are the first columns in the headers.</summary>
    public static IReadOnlyList<Metric> MetricPool(this MeasurementBundle bundle)
    {
        var meta = bundle.Meta;
        var metrics = bundle.Metrics;
        // Meta comes first so that its metrics lead both the headers and every row's values;
        // reordering these breaks the positional match.
        return [.. meta, .. metrics];
    }

    /// <summary>One column header per pool entry (unit in brackets when there is one) - the positional key of every row's <see cref="MeasurementRow.Values"/>.</summary>
    public static IReadOnlyList<string> ColumnHeaders(this IReadOnlyList<Metric> metrics)
        => metrics.Select(metric => string.IsNullOrWhiteSpace(metric.Unit) ? ResolveName(metric) : $"{ResolveName(metric)} [{metric.Unit}]").ToList();

    /// <summary>Meta and Data flattened in order, projected onto the given metric pool.</summary>
    public static MeasurementRow ToRow(this CompactMeasurement measurement, IReadOnlyList<Metric> metrics, int? index = null)
    {
        var values = new object?[metrics.Count];
        // ToDictionary throws on a MetricId that appears twice across Meta and Data, so a
        // measurement must carry each metric at most once.
        var lookup = measurement.Meta.Concat(measurement.Data).ToDictionary(data => data.MetricId, data => (object?)data.Value);
        for (var i = 0; i < metrics.Count; i++)
            values[i] = lookup.TryGetValue(metrics[i].MetricId, out var raw) ? Sanitize(raw) : null;
        // An explicit index overrides the stored one, so a page can number its rows by position,
        // e.g. skip 20 gives the first row index 20.
        return new MeasurementRow(measurement.Identifier ?? string.Empty, index ?? measurement.Index, measurement.Name, values);
    }

    /// <summary>
    /// The en-US name wins when it is not blank; otherwise the first non-blank name, and failing
    /// that the MetricId, so a header is never blank.
    /// </summary>
    public static string ResolveName(Metric metric)
        => metric.Names is { Count: > 0 } names
            ? names.TryGetValue("en-US", out var name) && !string.IsNullOrWhiteSpace(name)
                ? name : names.Values.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? metric.MetricId
            : metric.MetricId;

    /// <summary>JSON-safe value: finite doubles and floats rounded to four decimals, non-finite ones as null, dates as ISO-8601 strings, anything else as given.</summary>
    public static object? Sanitize(object? value)
        => value switch
        {
            double number => double.IsFinite(number) ? Math.Round(number, 4) : null,
            float number => float.IsFinite(number) ? Math.Round(number, 4) : null,
            decimal number => number,
            DateTime time => time.ToString("O"),
            DateTimeOffset time => time.ToString("O"),
            _ => value,
        };

    /// <summary>The value as a finite number when it can be read as one (numeric measurement values may arrive as strings); otherwise null.</summary>
    public static double? AsNumber(object? value)
        => value switch
        {
            double number => double.IsFinite(number) ? number : null,
            float number => float.IsFinite(number) ? number : null,
            int number => number,
            long number => number,
            decimal number => (double)number,
            string text when double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed) => parsed,
            _ => null,
        };
}
