using System;
using System.Linq;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Schema;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Runtime metrics produced by an ImageLab recipe activation, identified by
/// <c>Category = "imagelab"</c> plus the <c>ImageLab_{activationId}_{metricKey}</c> MetricId.
/// </summary>
public static class ImageLabMetrics
{
  /// <summary>Category tag attached to every ImageLab-produced metric.</summary>
  public const string Category = "imagelab";

  /// <summary>MetricId prefix. <c>{prefix}{activationId}_{metricKey}</c>.</summary>
  public const string MetricIdPrefix = "ImageLab_";

  /// <summary>
  /// Example: activation "a1" and key "area" give "ImageLab_a1_area". GetActivationId splits at the
  /// first '_', so only activation ids without '_' come back whole.
  /// </summary>
  public static string MetricId(string activationId, string metricKey)
    => $"{MetricIdPrefix}{activationId}_{metricKey}";

  /// <summary>
  /// True when <paramref name="metricId"/> is an ImageLab per-recipe-activation metric
  /// (matches the <see cref="MetricIdPrefix"/> shape).
  /// </summary>
  public static bool IsImageLabMetricId(string metricId)
    => !string.IsNullOrEmpty(metricId) && metricId.StartsWith(MetricIdPrefix, StringComparison.Ordinal);

  /// <summary>The activation Identifier embedded in an ImageLab metric id, or null when
  /// the id doesn't match the ImageLab shape.</summary>
  public static string GetActivationId(string metricId)
  {
    if (!IsImageLabMetricId(metricId)) return null;
    string rest = metricId.Substring(MetricIdPrefix.Length);
    int sep = rest.IndexOf('_');
    // sep == 0 means an empty activation id, as in ImageLab__area. sep < 0 means there is no
    // separator. Both return null.
    return sep <= 0 ? null : rest.Substring(0, sep);
  }

  /// <summary>
  /// Builds the <see cref="Metric"/> entries for one activation's metrics. Names
  /// follow the pattern <c>"{metric.Label} ({recipe.Name})"</c>.
  /// </summary>
  public static System.Collections.Generic.IEnumerable<Metric> ToMetrics(ImageRecipeActivation activation)
  {
    // A null Identifier yields ids like ImageLab__key, for which GetActivationId returns null.
    string activationId = activation.Identifier ?? "";
    foreach (var m in activation.Metrics)
    {
      // Lazy: nothing is built until the sequence is enumerated.
      yield return new Metric(
        MetricId: MetricId(activationId, m.Key),
        Category: Category,
        Names: new System.Collections.Generic.Dictionary<string, string>
        {
          ["en-US"] = $"{m.Label} ({activation.RecipeName})"
        },
        DataType: DataTypes.Decimal,
        Unit: m.Unit,
        DecimalPlaces: 3
      );
    }
  }

  /// <summary>
  /// Builds <see cref="CompactData"/> rows for one activation's measured values. NaN
  /// results are dropped.
  /// </summary>
  public static System.Collections.Generic.IEnumerable<CompactData> ToData(
    ImageRecipeActivation activation, ImageRecipeResult result)
  {
    string activationId = activation.Identifier ?? "";
    foreach (var kvp in result.Values)
    {
      var (key, value) = kvp;
      // Only NaN is skipped; infinities still produce a row.
      if (double.IsNaN(value)) continue;
      yield return new CompactData(MetricId(activationId, key), value);
    }
  }

  /// <summary>
  /// Returns <paramref name="bundle"/> with any <c>imagelab</c>-category metrics removed,
  /// or the same instance when there are none. The measurements' values are untouched.
  /// </summary>
  public static MeasurementBundle StripVirtualMetrics(MeasurementBundle bundle)
  {
    // Returns the same instance when nothing matches, so callers can detect a no-op by reference.
    if (!bundle.Metrics.Any(metric => metric.Category == Category))
      return bundle;
    // Filters by Category, not by MetricId prefix. The with-copy shares every other member with
    // the input.
    return bundle with { Metrics = bundle.Metrics.Where(metric => metric.Category != Category).ToList() };
  }
}
