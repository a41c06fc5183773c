namespace Jalsavo.DataVault.Entities.Business.Jobs;

/// <summary>Computes the statistics a rule is judged on, from a set of readings.</summary>
public static class JobStatistics
{
    /// <summary>Computes a statistic.</summary>
    /// <param name="statistic">The statistic.</param>
    /// <param name="values">The readings, which may be empty.</param>
    /// <param name="threshold">
    ///   The threshold for the "lower than" and "higher than" statistics, which says what
    ///   counts as below or above. The share itself is compared to the rule's own limits.
    /// </param>
    /// <returns>The value, or null if it cannot be computed from these readings.</returns>
    public static double? Compute(RuleStatistic statistic,
                                  IReadOnlyList<double> values,
                                  double? threshold = null)
    {
        // Count is answered before the empty check, so an empty set yields 0 rather than null.
        if (statistic == RuleStatistic.Count)
        {
            return values.Count;
        }

        if (values.Count == 0)
        {
            return null;
        }

        return statistic switch
        {
            RuleStatistic.Mean => values.Average(),
            RuleStatistic.Median => Median(values),

            // Each reading is judged for itself by the job's evaluation, so on its own it
            // has no single value: the lowest reading stands in for it.
            RuleStatistic.Each or RuleStatistic.Min => values.Min(),
            RuleStatistic.Max => values.Max(),
            RuleStatistic.Range => values.Max() - values.Min(),
            RuleStatistic.StdDev => values.Count < 2 ? null : StandardDeviation(values),

            RuleStatistic.ShareBelow => threshold is null
                ? null
                : 100.0 * values.Count(value => value < threshold.Value) / values.Count,

            RuleStatistic.ShareAbove => threshold is null
                ? null
                : 100.0 * values.Count(value => value > threshold.Value) / values.Count,

            _ => null,
        };
    }

    private static double Median(IReadOnlyList<double> values)
    {
        var sorted = values.Order().ToList();
        var middle = sorted.Count / 2;
        // For an even count the two middle values are averaged, so the median of 1, 2, 3 and 4 is
        // 2.5.
        return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2.0;
    }

    private static double StandardDeviation(IReadOnlyList<double> values)
    {
        var mean = values.Average();
        // This is the sample standard deviation, dividing by n - 1. For readings 1, 2 and 3 it
        // gives 1.
        return Math.Sqrt(values.Sum(value => (value - mean) * (value - mean)) / (values.Count - 1));
    }
}
