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

    /// <summary>One value as text in the given culture, for copying: numbers with the metric's decimal places, lists joined with "; ".</summary>
    public static string ToString(this object value, Metric metric, IFormatProvider culture) =>
        value is IEnumerable enumerable and not string
            ? string.Join("; ", enumerable.Cast<object?>().Select(item => item is null ? "" : Scalar(item, metric, culture)))
            : Scalar(value, metric, culture);

    static string Scalar(object value, Metric metric, IFormatProvider? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        var format = metric.DecimalPlaces is { } places ? "F" + Math.Clamp(places, 0, 15) : null;
        return value switch
        {
            double or float or decimal when format != null => ((IFormattable)value).ToString(format, culture),
            IFormattable formattable => formattable.ToString(null, culture),
            _ => value.ToString() ?? "",
        };
    }
}
