namespace Zalralix.Porters;

/// <summary>One resolved detection rule as the porter sees it.</summary>
public sealed record PorterJobRule
{
    /// <summary>The rule's stable identifier (e.g. <c>solisyline-fixx</c>).</summary>
    public String Id { get; init; } = "";
    /// <summary>The rule's display name, for job logging.</summary>
    public String Name { get; init; } = "";
    /// <summary>The name of the numeric value this rule tests.</summary>
    public String MetricId { get; init; } = "";
    /// <summary>Which aggregate of the metric the bounds test (<c>MIN</c>/<c>MAX</c>/<c>AVERAGE</c>/<c>COUNT</c>).</summary>
    public String Statistic { get; init; } = "";
    /// <summary>A fixed comparison value; numeric rules carry either this or bounds.</summary>
    public Double? Value { get; init; }
    /// <summary>The measurement-point count a <c>COUNT</c> rule tests.</summary>
    public Int32 Count { get; init; }
    /// <summary>The accumulative (failure) lower bound of a numeric rule, when present.</summary>
    public Double? Lower { get; init; }
    /// <summary>The accumulative (failure) upper bound of a numeric rule, when present.</summary>
    public Double? Upper { get; init; }
    /// <summary>The warning-accumulative lower bound, when present.</summary>
    public Double? WarningLower { get; init; }
    /// <summary>The warning-accumulative upper bound, when present.</summary>
    public Double? WarningUpper { get; init; }
    /// <summary>The recorded verdict for a text rule — <c>SUCCESS</c> or <c>FAILED</c>; <c>null</c> for a numeric rule.</summary>
    public String? Verdict { get; init; }
}
