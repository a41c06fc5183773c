using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using System;
using System.Linq;

namespace Jalsavo.Vault.Formulas;

/// <summary>
/// Conventions for representing formula-driven data as ordinary metrics. Formula columns
/// travel in the same <see cref="CompactMeasurement"/> structure as every other metric.
/// </summary>
public static class FormulaMetrics
{
    public const string Category = "formula";

    /// <summary>Prefix marking a bundle metric as formula-produced; values carrying it are stripped on read.</summary>
    public const string MetricIdPrefix = "Formula_";

    /// <summary>
    /// Ordinal and case-sensitive: "formula_x" is not a formula metric id. Null yields false.
    /// </summary>
    public static bool IsFormulaMetricId(string? metricId) =>
        metricId?.StartsWith(MetricIdPrefix, StringComparison.Ordinal) ?? false;

    /// <summary>Removes formula-produced metrics and values. Idempotent.</summary>
    public static MeasurementBundle StripVirtualMetrics(MeasurementBundle bundle) =>
        bundle.Metrics.All(metric => metric.Category != Category) ? bundle : bundle with
        {
            Metrics = [.. bundle.Metrics.Where(metric => metric.Category != Category)]
        };
}
