using Jalsavo.Sdk.Devices.Aesthetix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business.Helpers;

public static class AesthetixHelpers
{
    /// <summary>
    /// Normalizes the image output format to the SDK enum.
    /// Accepts MIME strings "image/png", "image/jpeg", "image/x-raw", or null.
    /// </summary>
    /// <param name="value">Value from settings/JsonElement/string.</param>
    /// <param name="format">Parsed enum value (defaults to Png).</param>
    /// <returns>True if parsed or defaulted. False if provided but unrecognized.</returns>
    public static bool TryParseImageOutputFormat(object? value, out AesthetixImageOutputFormat format)
    {
        var raw = value switch
        {
            null => (string?)null,
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } je => je.GetString(),
            _ => value.ToString()
        };

        // Null, empty or whitespace-only input counts as "not provided", so the result is Png and
        // the return is true.
        if (string.IsNullOrWhiteSpace(raw))
        {
            format = AesthetixImageOutputFormat.Png;
            return true;
        }

        // Matching ignores case and surrounding spaces, so " IMAGE/PNG " parses as Png.
        var normalized = raw.Trim().ToLowerInvariant();

        // An unrecognized value still sets format to Png, so callers get a usable value even when
        // the method returns false.
        format = normalized switch
        {
            "image/png" => AesthetixImageOutputFormat.Png,
            "image/jpeg" => AesthetixImageOutputFormat.Jpeg,
            "image/x-raw" => AesthetixImageOutputFormat.Raw,
            _ => AesthetixImageOutputFormat.Png
        };

        // If the raw value wasn't one of the known strings, still return a stable default
        // but signal that the provided value was unrecognized.
        return normalized is "image/png" or "image/jpeg" or "image/x-raw";
    }

    /// <summary>
    /// Converts various representations of an array of MetricIds to a typed array.
    /// Accepts MetricIds[] directly, List&lt;object&gt;,
    /// object[], and JsonElement array values.
    /// Returns null if the value cannot be converted.
    /// </summary>
    public static MetricIds[]? ParseMetricIdsArray(object? value)
    {
        // The caller's own array is returned as is, with no copy.
        if (value is MetricIds[] direct)
            return direct;

        if (value is List<object> list)
            return list.Select(ConvertToMetricId).Where(x => x.HasValue).Select(x => x!.Value).ToArray();

        if (value is object[] arr)
            return arr.Select(ConvertToMetricId).Where(x => x.HasValue).Select(x => x!.Value).ToArray();

        if (value is JsonElement { ValueKind: JsonValueKind.Array } jsonElement)
        {
            var result = new List<MetricIds>();
            foreach (var element in jsonElement.EnumerateArray())
            {
                var id = element.ValueKind switch
                {
                    JsonValueKind.String => ConvertToMetricId(element.GetString()),
                    JsonValueKind.Number when element.TryGetInt32(out var n) => ConvertToMetricId(n),
                    _ => (MetricIds?)null
                };
                if (id.HasValue)
                    result.Add(id.Value);
            }
            return result.ToArray();
        }

        // Null means the value was not an array form this method knows, unlike an empty array,
        // which means none of its items converted.
        return null;
    }

    internal static MetricIds? ConvertToMetricId(object? obj)
    {
        // Numeric casts do not check that the value is a defined MetricIds member. A double is
        // truncated toward zero, so 3.9 gives 3.
        return obj switch
        {
            MetricIds m => m,
            string s when Enum.TryParse<MetricIds>(s, ignoreCase: true, out var m) => m,
            int i => (MetricIds)i,
            long l => (MetricIds)(int)l,
            double d => (MetricIds)(int)d,
            _ => null
        };
    }
}
