/*
 * Turns job nodes, acceptance rules, verdicts and metrics into localized display text. RuleName
 * builds its text from StatisticLabel, MetricName, MetricUnit and Limits, and Limits formats each
 * bound through Number, which rounds by magnitude in the current culture. The injected localizer
 * is the only state and is only read, so one instance can serve repeated calls.
 */
using System.Globalization;
using Microsoft.Extensions.Localization;
using Zalralix.Services.Intents;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Schema;

namespace Zalralix.Services.Jobs;

// Presentation of a job and its parts: names that fall back to what was
// measured, readable labels for the enums, and limits as words.
public sealed class JobText
{
    private readonly IStringLocalizer localizer;

    public JobText(IStringLocalizer localizer) => this.localizer = localizer;

    /// <summary>
    /// The index is zero-based: an unnamed Position with index 2 reads "Point 3", and a null index
    /// gives "Point 1".
    /// </summary>
    public string NodeName(
        JobNode node,
        PartPoint point = null,
        int? index = null)
    {
        if (!string.IsNullOrWhiteSpace(node.Name))
            return node.Name;
        if (!string.IsNullOrWhiteSpace(point?.Name))
            return point.Name;

        // Kinds without a case here, Group included, fall to the generic "Part" label.
        return node.Kind switch
        {
            JobNodeKind.Position => localizer["Point {0}", index.GetValueOrDefault() + 1],
            JobNodeKind.Series => localizer["Series"],
            JobNodeKind.Instruction => localizer["Instruction"],
            JobNodeKind.ImageAnalysis => localizer["Image analysis"],
            _ => localizer["Part"],
        };
    }

    /// <summary>
    /// An unlisted enum value shows its raw enum name instead of a localized label.
    /// </summary>
    public string KindLabel(JobNodeKind kind) => kind switch
    {
        JobNodeKind.Group => localizer["Part with points"],
        JobNodeKind.Position => localizer["Position"],
        JobNodeKind.Series => localizer["Series"],
        JobNodeKind.Instruction => localizer["Instruction"],
        JobNodeKind.ImageAnalysis => localizer["Image analysis"],
        _ => kind.ToString(),
    };

    /// <summary>
    /// Returns icon names as plain strings; any unlisted kind gets "circle".
    /// </summary>
    public string KindIcon(JobNodeKind kind) => kind switch
    {
        JobNodeKind.Group => "shapes",
        JobNodeKind.Position => "crosshair",
        JobNodeKind.Series => "chart-no-axes-column",
        JobNodeKind.Instruction => "list-checks",
        JobNodeKind.ImageAnalysis => "scan-eye",
        _ => "circle",
    };

    public string StatisticLabel(RuleStatistic statistic) => statistic switch
    {
        RuleStatistic.Each => localizer["Every reading"],
        RuleStatistic.Mean => localizer["Mean"],
        RuleStatistic.Median => localizer["Median"],
        RuleStatistic.Min => localizer["Minimum"],
        RuleStatistic.Max => localizer["Maximum"],
        RuleStatistic.StdDev => localizer["Standard deviation"],
        RuleStatistic.Range => localizer["Range"],
        RuleStatistic.Count => localizer["Number of readings"],
        RuleStatistic.ShareBelow => localizer["Share below"],
        RuleStatistic.ShareAbove => localizer["Share above"],
        _ => statistic.ToString(),
    };

    // null = not yet judged.
    public string VerdictLabel(JobVerdict? verdict) => verdict switch
    {
        JobVerdict.Pass => localizer["Pass"],
        JobVerdict.Warning => localizer["Warning"],
        JobVerdict.Fail => localizer["Fail"],
        _ => localizer["Not judged"],
    };

    /// <summary>
    /// Parses the stored name case-sensitively; null or unparseable text shows as not judged, and
    /// numeric text naming no defined verdict also lands there.
    /// </summary>
    public string VerdictLabel(string verdict) =>
        Enum.TryParse<JobVerdict>(verdict, out var parsed) ? VerdictLabel(parsed) : VerdictLabel((JobVerdict?)null);

    // The metric's display name instead of its id.
    // "$value" is not a metric but the value typed at a node.
    public string MetricName(string metricId, IReadOnlyDictionary<string, Metric> metrics)
    {
        // Checked first, so "$value" is never looked up in the metrics dictionary.
        if (metricId == "$value")
            return localizer["Entered value"];

        // A null dictionary, a null id or an unknown id shows the id itself, which may be null.
        return metrics != null && metricId != null && metrics.TryGetValue(metricId, out var metric)
            ? MetricDisplayNames.DisplayName(metric)
            : metricId;
    }

    /// <summary>
    /// Null for an unknown metric, which Limits treats as having no unit.
    /// </summary>
    public string MetricUnit(string metricId, IReadOnlyDictionary<string, Metric> metrics) =>
        metrics != null && metricId != null && metrics.TryGetValue(metricId, out var metric) ? metric.Unit : null;

    // The rule's own name wins. Otherwise the statistic and the measurement
    // in words - a share's limits as a percentage, a count without the
    // measurement - followed by the limits with their unit.
    public string RuleName(AcceptanceRule rule, IReadOnlyDictionary<string, Metric> metrics)
    {
        // A null rule yields an empty name rather than throwing.
        if (rule is null)
            return "";
        if (!string.IsNullOrWhiteSpace(rule.Name))
            return rule.Name;

        var measurement = MetricName(rule.MetricId, metrics);
        // Share statistics carry their threshold: ShareBelow with threshold 10 reads "Share below
        // 10".
        string statistic = rule.Statistic switch
        {
            RuleStatistic.ShareBelow or RuleStatistic.ShareAbove =>
                StatisticLabel(rule.Statistic) + " " + Number(rule.Threshold),
            _ => StatisticLabel(rule.Statistic)
        };

        // A share's limits are percentages shown with "%", not in the metric's unit.
        bool percent = rule.Statistic is RuleStatistic.ShareBelow
            or RuleStatistic.ShareAbove;
        // Example: Mean of a metric in µm with Lower 933 and Upper 1067 gives the limits "933 …
        // 1067 µm"; ShareAbove with Lower 5 gives "≥ 5 %".
        string limits = Limits(rule.Lower, rule.Upper,
            percent ? "%" : MetricUnit(rule.MetricId, metrics));

        // Count leaves out the measurement name, but its limits still take the metric's unit.
        string subject = rule.Statistic == RuleStatistic.Count
            ? statistic : statistic + " " + measurement;

        // Limits is empty only when both bounds are null.
        if (limits.Length > 0)
            return subject + " " + limits;

        // Without limits of its own, a rule judged against a reference
        // says so.
        return string.IsNullOrEmpty(rule.ReferenceId)
            ? subject
            : $"{subject} ({localizer["Reference"]})";
    }

    // The limits in words: "933 … 1067 µm", "≤ 0.5", "≥ 5 %".
    public static string Limits(double? lower, double? upper, string unit)
    {
        // A null or blank unit adds nothing; any other unit, "%" included, follows the number
        // after one space.
        string units = string.IsNullOrWhiteSpace(unit) ? ""
            : unit == "%" ? " %" : " " + unit;
        // Both bounds give a range, one bound a ≥ or ≤ comparison, and neither an empty string;
        // the order of the bounds is not checked.
        return (lower, upper) switch
        {
            (double l, double u) => Number(l) + " … " + Number(u) + units,
            (double l, _) => "≥ " + Number(l) + units,
            (_, double u) => "≤ " + Number(u) + units,
            _ => "",
        };
    }

    public static string Number(double? value, CultureInfo culture = null)
    {
        // Null, NaN and infinities print as an en dash.
        if (value is not double valid || !double.IsFinite(valid))
            return "–";

        culture ??= CultureInfo.CurrentCulture;

        double magnitude = Math.Abs(valid);
        // Larger values get fewer decimals and trailing zeros drop: 1234.56 gives "1235", 123.456
        // "123.5", 12.3456 "12.35", 0.12345 "0.123"; negatives round the same way through
        // Math.Abs.
        string format = magnitude >= 1000 ? "0"
            : magnitude >= 100 ? "0.#"
            : magnitude >= 10 ? "0.##"
            : "0.###";

        // The decimal separator follows the culture, so 12.35 prints as "12,35" under a German
        // culture.
        return valid.ToString(format, culture);
    }
}
