using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

using Schema;

namespace Zalralix.Services.Ai.Analysis;

/// <summary>
/// One measurement of the bundle's sample, in the shape the analyses read.
/// </summary>
/// <param name="Values">
/// One value per metric of the sample, in its <see cref="Sample.Metrics" /> order. Null where the measurement has no
/// value for that metric.
/// </param>
/// <param name="Group">The metadata value the sample is grouped by.</param>
/// <param name="Order">When it was taken — the clock the series reads left to right.</param>
public sealed record SampleRow(string Id, int Index, string Name, double?[] Values, string? Group, IComparable? Order);

/// <summary>
/// The sample one generator works on: a project's measurements, reduced to the few metrics and the one metadata
/// field its statistics ask about.
/// </summary>
/// <remarks>
/// Everything downstream reads this and nothing else, so an analysis is testable on a small
/// <see cref="SampleRow" /> set without a bundle file in sight.
/// </remarks>
public sealed record Sample(
    // ReSharper disable once NotAccessedPositionalProperty.Global — the source bundle, for whoever runs the statistics.
    MeasurementBundle Bundle,
    // ReSharper disable IdentifierTypo
    IReadOnlyList<Metric> Metrics,
    // ReSharper restore IdentifierTypo
    Metric? GroupField,
    IReadOnlyList<SampleRow> Rows,
    bool Truncated
)
{
    /// <summary>
    /// One metric's values of <paramref name="rows" />, with angle jumps closed.
    /// </summary>
    /// <param name="metric">Index into <see cref="Metrics" />.</param>
    /// <param name="rows">The rows to read, or null for <see cref="Rows" />.</param>
    /// <returns>The values, undefined slots dropped.</returns>
    public IReadOnlyList<double> Values(int metric, IEnumerable<SampleRow>? rows = null)
    {
        // OfType<double> drops the null slots, so the result can be shorter than the rows and its
        // positions need not match row positions. An out-of-range metric index throws here.
        List<double> values = (rows ?? Rows).Select(row => row.Values[metric]).OfType<double>().ToList();
        // Non-angle metrics come back as read. An empty list returns before the mean, so Mean
        // never sees zero values.
        if (values.Count == 0 || !Helpers.AngleMetrics.Is(Metrics[metric]))
            return values;
        // The mean is a reference point that only the angle values use.
        double mean = Helpers.AngleMetrics.Mean(values);
        // Each value is moved to the same angle as itself that lies closest to the mean. This
        // keeps readings on both sides of the wrap-around point together rather than at opposite
        // ends of the range. Helpers.AngleMetrics defines the range and the wrap.
        return values.Select(value => mean + Helpers.AngleMetrics.Difference(value, mean)).ToList();
    } // Values

    /// <summary>The rows partitioned by the grouping field — one group, "all", when there is none.</summary>
    /// <returns>Group name and rows, the name the rows' metadata value or "all".</returns>
    public IReadOnlyList<(string Name, IReadOnlyList<SampleRow> Rows)> Groups() =>
        GroupField is null
            ? new List<(string Name, IReadOnlyList<SampleRow> Rows)>(1) { ("all", Rows) }
            : Rows
                .GroupBy(row => string.IsNullOrWhiteSpace(row.Group) ? "(none)" : row.Group!, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => ((string Name, IReadOnlyList<SampleRow> Rows))(group.Key, group.ToList()))
                .ToList();
} // Sample
