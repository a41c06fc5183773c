/*
 * Converts between the values the Hub exchanges and the text shown in the UI. Text flattens any
 * value to culture-invariant text and joins collections with ", ". Parse goes the other way,
 * guided by the parameter definition's type name. The two round-trip: the double array [1.5, 2]
 * becomes "1.5, 2", and Parse reads it back as [1.5, 2].
 */
using System.Text.Json;

namespace Zalralix.Services;

public static class ElementsHubValues
{
    /// <summary>Text for a value the Hub sent.</summary>
    public static string Text(object? value)
    {
        // Order matters here. A string is also IConvertible and IEnumerable, so it must be matched
        // first. Bool comes before IConvertible so it yields lowercase "true" rather than "True".
        return value switch
        {
            null => "",
            string text => text,
            bool flag => flag ? "true" : "false",
            JsonElement element => Text(element),
            IConvertible convertible => Convert.ToString(convertible, System.Globalization.CultureInfo.InvariantCulture) ?? "",
            System.Collections.IEnumerable many => string.Join(", ", many.Cast<object?>().Select(Text)),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""
        };
    }

    private static string Text(JsonElement element)
    {
        // Numbers and objects keep their raw JSON text, so 1.50 stays "1.50".
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? "",
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null or JsonValueKind.Undefined => "",
            JsonValueKind.Array => string.Join(", ", element.EnumerateArray().Select(Text)),
            _ => element.GetRawText()
        };
    }

    /// <summary>A value in the representation the Hub asked for, or the text itself for any other type.</summary>
    public static object? Parse(ElementsHubParameterDefinition definition, string text)
    {
        // The type name is compared case-insensitively. Text that does not parse yields null
        // instead of throwing.
        return definition.Type.ToLowerInvariant() switch
        {
            "boolean" => bool.TryParse(text, out var flag) ? flag : null,
            "integer" => int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null,
            "double" => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null,
            "doublearray" => ParseDoubles(text),
            "enumarray" => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            _ => text
        };
    }

    private static double[]? ParseDoubles(string text)
    {
        var values = new List<double>();
        foreach (var entry in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A single bad entry rejects the whole list: "1.5, x" gives null. Empty text gives an
            // empty array, not null.
            if (!double.TryParse(entry, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                return null;
            values.Add(value);
        }
        return [.. values];
    }
}
