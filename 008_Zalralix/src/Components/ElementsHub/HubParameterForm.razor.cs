/*
 * Code-behind for a form that edits values for a list of parameter definitions and writes them
 * straight into the caller-supplied Values dictionary. Text input goes through ParseAndSet, which
 * converts it by the definition's Type, while SetTyped stores a value as given. FormatValue turns
 * stored values back into text using the invariant culture, so parsed numbers display in the same
 * format they are parsed from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Zalralix.Services;

namespace Zalralix.Components.ElementsHub;

/// <summary>
/// Renders a form for a list of declared ElementsHub parameters.
///
/// The values dictionary is mutated in place with plain CLR values
/// (string / int / double / bool / arrays) parsed from the input widgets.
/// </summary>
public partial class HubParameterForm {
    [Parameter] public IReadOnlyList<ElementsHubParameterDefinition> Definitions { get; set; } = Array.Empty<ElementsHubParameterDefinition>();
    [Parameter] public Dictionary<string, object?> Values { get; set; } = new();

    private static bool IsBoolean(ElementsHubParameterDefinition definition) => definition.Type.Equals("boolean", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Missing keys read as null, which FormatValue shows as empty text.
    /// </summary>
    private object? GetValue(string key) => Values.GetValueOrDefault(key);

    private string FormatValue(string key)
    {
        var value = GetValue(key);
        return value switch
        {
            null => string.Empty,
            double number => number.ToString(CultureInfo.InvariantCulture),
            double[] array => string.Join(", ", array.Select(item => item.ToString(CultureInfo.InvariantCulture))),
            string[] array => string.Join(", ", array),
            _ => value.ToString() ?? string.Empty
        };
    }

    private void SetTyped(ElementsHubParameterDefinition definition, object? value)
    {
        Values[definition.Key] = value;
    }

    private void ParseAndSet(ElementsHubParameterDefinition definition, string? rawText)
    {
        // Blank input removes the key instead of storing an empty string, so that parameter is
        // left out entirely.
        if (string.IsNullOrWhiteSpace(rawText))
        {
            Values.Remove(definition.Key);
            return;
        }

        var trimmed = rawText.Trim();
        // Type is matched case-insensitively. A failed number parse keeps the trimmed text: "1.5"
        // for an integer stays the string "1.5", and "1,5" for a double stays a string because
        // thousands separators are not allowed. Unknown types are stored as plain strings.
        Values[definition.Key] = definition.Type.ToLowerInvariant() switch
        {
            "integer" => int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : trimmed,
            "double" => double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : trimmed,
            "doublearray" => ParseDoubleArray(trimmed),
            "enumarray" => trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            _ => trimmed
        };
    }

    /// <summary>
    /// Empty parts are dropped, so "1,,2" gives {1, 2}, but a single unparsable part returns the
    /// whole raw text: "1, x, 3" stays a string.
    /// </summary>
    private static object? ParseDoubleArray(string text)
    {
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var list = new List<double>();
        foreach (var part in parts)
        {
            if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                list.Add(value);
            }
            else
            {
                return text; // fall back to raw text
            }
        }
        return list.ToArray();
    }
}
