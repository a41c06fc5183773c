namespace Zalralix.NativeCore.Services;

/// <summary>
/// A metric is a placeholder when its category is <c>device</c>, empty or missing and
/// it has no names, or its only name is the en-US one and that equals its own identifier.
/// </summary>
public static class PlaceholderMetrics
{
    /// <summary>
    /// A metric with a non-device category is never a placeholder, whatever its names.
    /// </summary>
    public static bool IsPlaceholder(Schema.Metric metric) =>
        metric.Category is "device" or "" or null
        && (metric.Names == null
            || metric.Names.Count == 1 && metric.Names.TryGetValue("en-US", out var name) && name == metric.MetricId);

    /// <summary>
    /// Replaces each placeholder in <paramref name="metrics"/> with the real metric of the
    /// same identifier from <paramref name="schema"/>; the first real definition of an
    /// identifier wins. Returns how many entries were replaced.
    /// </summary>
    public static int Repair(List<Schema.Metric> metrics, Schema.Schema schema)
    {
        // Only non-placeholder definitions are candidates, so a placeholder is never swapped for
        // another placeholder.
        var real = schema.Metrics
            .Where(metric => !string.IsNullOrEmpty(metric.MetricId) && !IsPlaceholder(metric))
            .GroupBy(metric => metric.MetricId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        var repaired = 0;
        for (var i = 0; i < metrics.Count; i++)
        {
            // Entries with a null id, real definitions, or ids unknown to the schema are left
            // untouched; the replacement shares the schema's instance.
            if (metrics[i].MetricId is { } id && PlaceholderMetrics.IsPlaceholder(metrics[i])
                && real.TryGetValue(id, out var realMetric))
            {
                metrics[i] = realMetric;
                repaired++;
            }
        }

        return repaired;
    }
}
