/*
 * Fills each metric's empty fields from its chain of ancestors, found by parent id. The public
 * overload indexes metrics by id once. The private overload then walks each metric's ancestors
 * nearest first, so the closest non-empty value wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Schema;

public static class MetricInheritance
{
    public static Metric[] Resolved(IReadOnlyList<Metric> metrics)
    {
        var byId = new Dictionary<string, Metric>(StringComparer.Ordinal);
        foreach (var metric in metrics)
        {
            // For a duplicate id, the first metric is kept as the parent target; later duplicates
            // are still resolved themselves.
            byId.TryAdd(metric.MetricId, metric);
        }

        // Output keeps the input's order and count.
        return metrics.Select(metric => Resolved(metric, byId)).ToArray();
    }

    private static Metric Resolved(Metric metric, Dictionary<string, Metric> byId)
    {
        var resolved = metric;
        var chain = new HashSet<string>(StringComparer.Ordinal) { metric.MetricId };
        // A visited-id set ends cycles: A→B→A stops after B.
        for (var parent = Parent(metric, byId); parent is not null && chain.Add(parent.MetricId); parent = Parent(parent, byId))
        {
            // Empty strings and lists count as missing; DecimalPlaces counts as missing only when
            // null.
            resolved = resolved with
            {
                Names = resolved.Names is { Count: > 0 } ? resolved.Names : parent.Names,
                LongNames = resolved.LongNames is { Count: > 0 } ? resolved.LongNames : parent.LongNames,
                Unit = string.IsNullOrEmpty(resolved.Unit) ? parent.Unit : resolved.Unit,
                DecimalPlaces = resolved.DecimalPlaces ?? parent.DecimalPlaces,
                Range = string.IsNullOrEmpty(resolved.Range) ? parent.Range : resolved.Range,
                Format = string.IsNullOrEmpty(resolved.Format) ? parent.Format : resolved.Format,
                MimeType = string.IsNullOrEmpty(resolved.MimeType) ? parent.MimeType : resolved.MimeType,
                VisualRepresentation = string.IsNullOrEmpty(resolved.VisualRepresentation) ? parent.VisualRepresentation : resolved.VisualRepresentation,
                StandardCompliance = resolved.StandardCompliance is { Length: > 0 } ? resolved.StandardCompliance : parent.StandardCompliance,
            };
        }

        return resolved;
    }

    /// <summary>
    /// An unknown parent id yields null, ending the chain.
    /// </summary>
    private static Metric? Parent(Metric metric, Dictionary<string, Metric> byId)
        => metric.Parent is not null && byId.TryGetValue(metric.Parent, out var parent) ? parent : null;
}
