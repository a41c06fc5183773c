namespace Zalralix.Helpers;

using System.Collections;
using System.Globalization;
using Schema;

/// <summary>A list of values as chips: the first items shown, and how many were left out.</summary>
public sealed record DisplayItems(IReadOnlyList<string> Items, int HiddenCount)
{
    public bool IsTruncated => HiddenCount > 0;
}

/// <summary>Stored metric values as the user reads them: numbers with the metric's decimal places, lists joined.</summary>
public static class MetricValueFormat
{
    /// <summary>One value as text; a list shows its first <paramref name="maxItems"/> items and "…" for the rest.</summary>
    public static string ToDisplayString(this object value, Metric metric, int maxItems = 8)
    {
        if (value is IEnumerable enumerable and not string)
        {
            var list = enumerable.ToDisplayItems(metric, maxItems);
            return string.Join(", ", list.Items) + (list.IsTruncated ? ", …" : "");
        }

        return Scalar(value, metric);
    }

    public static DisplayItems ToDisplayItems(this IEnumerable values, Metric metric, int maxItems)
    {
        var all = values.Cast<object?>().ToList();
        var shown = all.Take(Math.Max(0, maxItems)).Select(item => item is null ? "" : Scalar(item, metric)).ToList();
        return new DisplayItems(shown, all.Count - shown.Count);
    }

    static string Scalar(object value, Metric metric) => value switch
    {
        double number when metric.DecimalPlaces is { } places => number.ToString("F" + Math.Clamp(places, 0, 15), CultureInfo.CurrentCulture),
        float number when metric.DecimalPlaces is { } places => number.ToString("F" + Math.Clamp(places, 0, 15), CultureInfo.CurrentCulture),
        decimal number when metric.DecimalPlaces is { } places => number.ToString("F" + Math.Clamp(places, 0, 15), CultureInfo.CurrentCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.CurrentCulture),
        _ => value.ToString() ?? "",
    };
}
