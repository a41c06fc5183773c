using System.Globalization;

namespace Zalralix.NativeCore.Helper;

/// <summary>
/// How a value's text is written for a metric: a number rounded to the metric's decimal places, anything else as
/// it is, so two readings compare by what they show.
/// </summary>
public static class ValueFormat
{
    public sealed record Decision(string Key, string Text);

    public static Decision Decide(string key, string text, Schema.Metric metric, Schema.Schema schema) =>
        metric.DecimalPlaces is int places && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? new Decision(key, number.ToString("F" + places, CultureInfo.InvariantCulture))
            : new Decision(key, text);
}
