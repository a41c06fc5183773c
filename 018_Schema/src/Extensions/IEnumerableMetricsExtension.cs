/*
 * Finds a metric by exact, case-sensitive id; with duplicate ids the first one wins.
 */
using System.Text.Json.Serialization;

namespace Schema.Extensions;

public static class IEnumerableMetricsExtension
{
    public static Metric? GetMetric(this IEnumerable<Metric> metrics, string id)
    {
        var arrayMetrics = metrics.ToArray();
        // An empty sequence or no match returns null.
        var metric = arrayMetrics.FirstOrDefault(metric => metric.MetricId == id);

        if (metric != null)
        {
            return metric;
        }

        return null;
    }
}
