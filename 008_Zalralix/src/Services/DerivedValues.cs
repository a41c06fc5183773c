using Microsoft.Extensions.Localization;
using Zalralix.Services.Analysis;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;
using Schema;
using System.Text.RegularExpressions;

namespace Zalralix.Services;

/// <summary>
/// The values in a measurement that Zalralix worked out rather than read from the instrument —
/// the ones it enriches the result with, because the instrument's file never carried them.
/// </summary>
public static class DerivedValues
{
    /// <summary>
    /// What a result's column header says about how this value was reached — Zalralix computed it,
    /// an AI model predicted it, the Image Lab measured it, the engraving analysis picked it out,
    /// or a formula or extension produced it — and, when there is a method, the method itself:
    /// the figure from the report, so the user can read which surface lines were used, and how
    /// the roughness cut-off was chosen. Measured and taken-from-the-report values and the
    /// appearance suite the device measures itself carry neither; nor is a predicted band's main
    /// value derived in that sense — it is the model's own output. <paramref name="isExtensionMetric"/>
    /// tells an extension's run output from a predicted band.
    /// </summary>
    public static string? Describe(Metric metric, Func<string, bool> isExtensionMetric, IStringLocalizer localizer)
    {
        string metricId = metric.MetricId;
        // Meta fields, the measured colour values and their sources, and Q_ fields get no
        // description, so this check runs before any formula test below could match them.
        if (metricId is null || metricId.StartsWith("Meta_", StringComparison.Ordinal)
            || MeasuredColour.SourceMetricId(metricId) is not null || MeasuredColour.IsSourceMetric(metricId)
            || metricId.StartsWith("Q_", StringComparison.Ordinal))
        {
            return null;
        }

        string? how = null;
        // The order matters: the first test that matches picks the wording, so an id known to more
        // than one group is described by the earlier one.
        if (FormulaMetrics.IsFormulaMetricId(metricId))
        {
            how = localizer["Computed by Zalralix from a formula"].Value;
        }
        else if (PredictionMetrics.GetModelId(metricId) is not null)
        {
            how = localizer["Predicted by an AI model"].Value;
        }
        else if (ImageLabMetrics.IsImageLabMetricId(metricId))
        {
            how = localizer["Computed by Zalralix in the Image Lab"].Value;
        }
        else if (ColourDifferenceIds.IsDifference(metricId))
        {
            how = localizer["Computed by Zalralix against the reference"].Value;
        }
        else if (isExtensionMetric(metricId))
        {
            how = localizer["Computed by Zalralix"].Value;
        }

        // An id that falls in none of the groups is treated as measured and gets no header text.
        if (how is null)
        {
            return null;
        }

        // Colour differences always show only their wording and never the method text, even when a
        // method is present.
        if (string.IsNullOrWhiteSpace(metric.CalculationMethod) || ColourDifferenceIds.IsDifference(metricId))
        {
            return how;
        }

        return $"{how}: {MethodText(metric.CalculationMethod, localizer)}";
    }

    /// <summary>
    /// A calculation method phrased in the user's language. A method reaches the viewer as
    /// English — it left the strings of the device where it was worked out — so the fixed
    /// phrasing of a parameterised method is re-rendered with its own number, and anything else
    /// the viewer's localizer knows, such as a formula or extension title, is translated directly.
    /// Exposed for the corpus's own translation check.
    /// </summary>
    public static string MethodText(string method, IStringLocalizer localizer)
    {
        // Parts are split and joined on "; " exactly, so a method written with a different
        // separator is translated as a single part.
        return string.Join("; ", method.Split("; ").Select(part => MethodPart(part, localizer)));
    }

    private static string MethodPart(string part, IStringLocalizer localizer)
    {
        // An extension names itself as "<extension title>: <method>", and sends both through.
        int cut = part.IndexOf(": ", StringComparison.Ordinal);
        // The title is split off only when the localizer translates it; an untranslated title
        // leaves the whole part to the patterns and the direct lookup below.
        if (cut > 0)
        {
            string title = MethodPart(part[..cut], localizer);
            if (title != part[..cut])
            {
                return $"{title}: {MethodPart(part[(cut + 2)..], localizer)}";
            }
        }

        foreach (var (pattern, resource) in MethodPatterns)
        {
            Match match = pattern.Match(part);
            if (match.Success)
            {
                string number = match.Groups[1].Value;
                // The number is read in the invariant culture and written in the current one, so
                // "2.5" shows as "2,5" under a comma culture; text that does not parse is passed
                // through unchanged.
                string shown = double.TryParse(number, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double value)
                    ? value.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    : number;
                return localizer[resource, shown].Value;
            }
        }

        LocalizedString known = localizer[part];
        // A part the localizer does not know is returned in its original English.
        return known.ResourceNotFound ? part : known.Value;
    }

    /// <summary>
    /// A calculation method phrased in the user's language: a parameterised method is written
    /// fixed and filled with its own number, which a resource key cannot take. The English it was
    /// phrased in rides along unchanged when a culture has no translation.
    /// </summary>
    private static readonly (Regex Pattern, string Resource)[] MethodPatterns =
    {
        (new Regex(@"^Mean over (\d+) evenly spread lines, without the edges$"), "Mean over {0} evenly spread lines, without the edges"),
        (new Regex(@"^Roughness λc ([\d.]+) mm$"), "Roughness λc {0} mm"),
        (new Regex(@"^Waviness λc ([\d.]+) mm$"), "Waviness λc {0} mm"),
        (new Regex(@"^Base λc ([\d.]+) mm$"), "Base λc {0} mm"),
        (new Regex(@"^Fine \(λ < ([\d.]+) mm\)$"), "Fine (λ < {0} mm)"),
    };

    /// <summary>True for the six values of the colour space the instrument measures, Zalralix reporting what it read of the sample.</summary>
    public static bool IsColorimetry(string metricId)
    {
        return MeasuredColour.SourceMetricId(metricId) != null;
    }

    /// <summary>True when the viewer worked a value out rather than the instrument taking it — a
    /// formula's answer or a trained model's prediction, carried in the report as what it is
    /// rather than as a measurement that was never taken. A value that is neither applies nothing
    /// of the sort.</summary>
    public static bool IsComputed(object? source)
    {
        // Only the exact string "computed" counts; a null, a value of another type or different
        // casing is false.
        return source as string == "computed";
    }
}
