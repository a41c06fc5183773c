using System;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Localization;
using Schema;

namespace Zalralix.Services;

/// <summary>
/// Resolves a metric's user-facing label. Metrics can carry multi-language names, so the lookup
/// prefers the current UI culture, then any culture sharing the two-letter language, then en-US.
/// Metrics without names fall back to the raw metric id.
/// </summary>
public static class MetricDisplayNames
{
    /// <summary>
    /// Lookup order, e.g. for de-CH: exact "de-CH", then the first key starting with "de" (such as
    /// "de-DE"), then "en-US", then MetricId.
    /// </summary>
    /// <summary>The unit to show after a display name: none when the metric has none, or when the name already carries it.</summary>
    public static string? UnitAfter(string name, string? unit) =>
        string.IsNullOrWhiteSpace(unit) || name.Contains(unit, StringComparison.Ordinal) ? null : unit;

    public static string DisplayName(this Metric metric)
    {
        var culture = CultureInfo.CurrentUICulture;

        if (metric.Names == null)
        {
            return metric.MetricId;
        }

        if (metric.Names.TryGetValue(culture.Name, out var exact))
        {
            return exact;
        }

        // Matches on prefix only, so which key wins among several same-language entries depends on
        // dictionary order.
        var sameLanguage = metric.Names
            .FirstOrDefault(pair => pair.Key.StartsWith(culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));

        // A default pair has a null Value, so this also covers the case where nothing matched.
        if (sameLanguage.Value != null)
        {
            return sameLanguage.Value;
        }

        return metric.Names.GetValueOrDefault("en-US") ?? metric.MetricId;
    }

    /// <summary>
    /// Resolves a meta column's label. When DisplayName only yields the raw id and that id starts with
    /// "Meta_", the remainder of the id is looked up in the localizer to get a friendly label.
    /// </summary>
    public static string MetaDisplayName(this Metric metric, IStringLocalizer localizer)
    {
        var displayName = DisplayName(metric);

        // Only falls through to the localizer when no name was found at all; a real name equal to
        // the id also qualifies.
        if (displayName == metric.MetricId && displayName.StartsWith("Meta_", StringComparison.Ordinal))
        {
            // For example "Meta_Operator" is looked up under the key "Operator".
            return localizer[displayName["Meta_".Length..]];
        }

        return displayName;
    }
}
