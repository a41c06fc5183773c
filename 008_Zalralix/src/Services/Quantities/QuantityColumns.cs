using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Quantities;

/// <summary>
/// The quantity reading of a test's channels and tolerance columns — what the results pages and the manual entry form use
/// to replace a curated set of tolerance columns with one quantity column each.
/// </summary>
public static class QuantityColumns
{
    /// <summary>
    /// The quantity columns a test's vocabulary contains: the quantities with at least one member among the test's numeric
    /// channels, mapped to those members.
    /// </summary>
    /// <remarks>
    /// One entry per quantity, not per member. Quantity columns themselves are never taken as members.
    /// </remarks>
    public static IReadOnlyList<(Quantity Quantity, IReadOnlyList<string> Members)> In(IEnumerable<Schema.Metric> metrics)
    {
        // Keyed on the metric id, not the name.
        var present = metrics.Where(metric => metric.MetricId is not null && !metric.MetricId.StartsWith(QuantityCatalogue.MetricIdPrefix, StringComparison.Ordinal))
            .Where(metric => metric.DataType is Schema.DataTypes.Decimal or Schema.DataTypes.DecimalArray)
            .Select(metric => (metric.MetricId!, metric.Unit, metric.Quantity)).ToList();

        // Quantities with no accepted member present are dropped, so a quantity appears only when
        // the test can show it.
        return QuantityCatalogue.All
            .Select(quantity => (Quantity: quantity, Members: QuantityCatalogue.MembersIn(quantity, present)))
            .Where(entry => entry.Members.Count > 0)
            .ToList();
    }

    /// <summary>Whether any quantity has two or more of its members present, i.e. whether the choice is offered at all.</summary>
    public static bool HasSharedQuantity(IEnumerable<Schema.Metric> metrics, IReadOnlySet<string> withValues) =>
        In(metrics).Any(entry => entry.Members.Count(withValues.Contains) > 1);

    /// <summary>Two-or-more-channels-share-a-quantity over a run's actual data rather than its declared channels — the run
    /// result table shows only the channels that ran, so that is the footprint the quantity question should be weighed against.</summary>
    public static async Task<bool> HasSharedQuantity(IMeasurementService measurements, MeasurementBundle bundle, CancellationToken cancellationToken = default)
    {
        // A quantity with a single member cannot be shared, so only those with two or more are
        // queried against the stored data.
        foreach (var entry in In(bundle.Metrics).Where(entry => entry.Members.Count > 1))
        {
            var withValues = 0;
            foreach (var member in entry.Members)
            {
                // Each member costs one count query, so this loop stops as soon as a second member
                // with values is found.
                var counts = await measurements.CountFieldValues(bundle, member, null, cancellationToken);
                // A value counts only when its key is non-empty and its count is positive; with
                // members A, B and C where only B and C have data, the check succeeds on C.
                if (counts.Any(pair => pair.Key.Length > 0 && pair.Value > 0) && ++withValues > 1)
                    return true;
            }
        }

        // This is also the answer when the bundle has no quantities or none with two members.
        return false;
    }

    /// <summary>
    /// Whether the quantity columns are shown: the user's explicit choice when they have made one, else whatever the data
    /// offers.
    /// </summary>
    public static bool IsQuantityMode(bool? choice, bool sharedInData) => choice ?? sharedInData;

    /// <summary>
    /// The metrics a results table shows: never a quantity's <c>_Src</c> companion; in quantity mode every metric except
    /// the members a present quantity column stands in for, otherwise every metric except the quantity columns.
    /// </summary>
    public static List<Schema.Metric> Visible(IReadOnlyList<Schema.Metric> metrics, bool quantityMode)
    {
        // The ids actually present, used to replace members only where the quantity's own column
        // exists in this table.
        var computed = metrics.Select(metric => metric.MetricId).Where(id => id is not null).ToHashSet(StringComparer.Ordinal);
        // Outside quantity mode nothing is replaced, and the quantity columns are hidden by the
        // filter below instead.
        var replaced = quantityMode
            ? In(metrics).Where(entry => computed.Contains(entry.Quantity.MetricId))
                .SelectMany(entry => entry.Members).ToHashSet(StringComparer.Ordinal)
            : [];

        // A companion column is hidden in both modes, because OfColumn would otherwise treat it as
        // the quantity itself.
        return metrics.Where(metric => !QuantityCatalogue.IsSourceColumn(metric.MetricId))
            .Where(metric => quantityMode ? !replaced.Contains(metric.MetricId!) : QuantityCatalogue.OfColumn(metric.MetricId) is null)
            .ToList();
    }

    /// <summary>
    /// The quantity column that stands in for a channel, or <c>null</c> when the channel is no quantity's member.
    /// </summary>
    public static string? StandIn(string metricId, IReadOnlyList<Schema.Metric> metrics) =>
        In(metrics).FirstOrDefault(entry => entry.Members.Contains(metricId)).Quantity?.MetricId;

    /// <summary>
    /// The reference's tolerance values with, for each quantity column that has none, the value of its first member that
    /// has one.
    /// </summary>
    /// <remarks>
    /// Returns the original instance when there is nothing to add, so the common case allocates nothing.
    /// </remarks>
    public static ReferenceTolerance WithStandIns(ReferenceTolerance reference, IReadOnlyList<Schema.Metric> metrics)
    {
        // This is a copy, so the reference passed in is never changed.
        var values = new Dictionary<string, ToleranceValue>(reference.Values);
        foreach (var (quantity, members) in In(metrics))
            if (!values.ContainsKey(quantity.MetricId))
            {
                // The first member in In's order wins; if members A and B both have tolerances,
                // the quantity column takes A's.
                var curated = members.FirstOrDefault(member => reference.Values.ContainsKey(member));
                if (curated is not null)
                    values[quantity.MetricId] = reference.Values[curated];
            }

        // A quantity column already holding a value is never overwritten, so equal counts mean
        // nothing was added and the original instance is returned.
        return values.Count == reference.Values.Count
            ? reference
            : new ReferenceTolerance { Identifier = reference.Identifier, MeasurementId = reference.MeasurementId, Name = reference.Name, IsManual = reference.IsManual, VisibleInGlobalReferenceManager = reference.VisibleInGlobalReferenceManager, Values = values };
    }

    /// <summary>The curated members a quantity column stands for in this choice of surface (empty for an ordinary metric).</summary>
    public static IReadOnlyList<string> MembersOf(string quantityMetricId, IReadOnlyList<Schema.Metric> metrics) =>
        In(metrics).FirstOrDefault(entry => entry.Quantity.MetricId == quantityMetricId).Members ?? [];
}
