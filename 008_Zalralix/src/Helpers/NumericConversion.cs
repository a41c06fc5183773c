namespace Zalralix.Helpers;

using System.Globalization;
using System.Text.Json;

/// <summary>Reads stored values as numbers, whatever form the store kept them in, and writes them back as text.</summary>
public static class NumericConversion
{
    /// <summary>The value as a double; null for no value, or one that is not a number.</summary>
    public static double? ToNullableDouble(this object? value) => value switch
    {
        null => null,
        double number => number,
        float number => number,
        decimal number => (double)number,
        int number => number,
        long number => number,
        short number => number,
        byte number => number,
        uint number => number,
        ulong number => number,
        bool => null,
        JsonElement { ValueKind: JsonValueKind.Number } element => element.GetDouble(),
        JsonElement { ValueKind: JsonValueKind.String } element => Parse(element.GetString()),
        string text => Parse(text),
        IConvertible convertible when convertible.GetTypeCode() is not TypeCode.Object and not TypeCode.DateTime and not TypeCode.Char
            => Convert.ToDouble(convertible, CultureInfo.InvariantCulture),
        _ => null
    };

    /// <summary>A number with a fixed count of decimals.</summary>
    public static string Fixed(double number, int decimals, CultureInfo culture) =>
        number.ToString("F" + Math.Max(0, decimals), culture);

    /// <summary>The factor a metric's stored numbers are multiplied by for display: a per-cent unit stored as a fraction shows times 100.</summary>
    public static double DisplayFactor(Schema.Metric metric) =>
        metric?.Unit == "%" && string.Equals(metric.Format, "fraction", StringComparison.OrdinalIgnoreCase) ? 100 : 1;

    /// <summary>The unit the metric's stored numbers are in.</summary>
    public static string DataUnit(this Schema.Metric metric) => metric?.Unit ?? "";

    private static double? Parse(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
}

/// <summary>Small sums over sequences.</summary>
public static class SequenceMath
{
    /// <summary>The sample standard deviation; 0 for fewer than two values.</summary>
    public static double StdDev(this IEnumerable<double> values)
    {
        var list = values as IReadOnlyList<double> ?? values.ToList();
        if (list.Count < 2)
        {
            return 0;
        }
        var mean = list.Average();
        return Math.Sqrt(list.Sum(value => (value - mean) * (value - mean)) / (list.Count - 1));
    }

    /// <summary>The items of nested sequences in order, strings kept whole.</summary>
    public static IEnumerable<object?> Flatten(this System.Collections.IEnumerable items)
    {
        foreach (var item in items)
        {
            if (item is System.Collections.IEnumerable inner and not string)
            {
                foreach (var nested in inner.Flatten())
                {
                    yield return nested;
                }
            }
            else
            {
                yield return item;
            }
        }
    }
}
