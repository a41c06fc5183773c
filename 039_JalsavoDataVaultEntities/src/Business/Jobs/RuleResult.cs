namespace Jalsavo.DataVault.Entities.Business.Jobs;

/// <summary>
/// The result of evaluating one acceptance rule. The device calculates this
/// in real time and the mobile app displays it.
/// Also available in the web viewer for historical job review.
/// </summary>
public record RuleResult
{
    /// <summary>
    /// ID of the rule this result corresponds to, matching a RuleId on the job or
    /// SimulationRule. Example: "lower_52".
    /// </summary>
    public required string RuleId { get; set; }

    /// <summary>
    /// Node this rule result belongs to, matching a ProcedureNode.NodeId.
    /// May be null for cross-node rules. Example: "5.1.1".
    /// </summary>
    public string? NodeId { get; set; }

    /// <summary>
    /// Metric the rule evaluated against. Matches the rule's MetricId.
    /// Example: "resistance".
    /// </summary>
    public string? MetricId { get; set; }

    /// <summary>
    /// Aggregated value the device calculated for the rule's statistic.
    /// Example: -1.1469, representing the mean resistance across the node's readings.
    /// </summary>
    public double? Value { get; set; }

    /// <summary>
    /// Number of readings the aggregation was computed over. Should be at least
    /// the rule's MinReadings for a meaningful result. May be 0 when the device
    /// could not produce a reading for this rule.
    /// </summary>
    public int Count { get; set; } = 0;

    /// <summary>
    /// Overall verdict for the rule, combining hard bounds and warning bounds.
    /// Mirrors JobVerdict but is specific to a single rule's result. The reports screen
    /// on the device updates in real time using this field.
    /// </summary>
    public JobVerdict? Verdict { get; set; }

    /// <summary>Effective lower bound after any dynamic reference adjustment was applied.</summary>
    public double? Lower { get; set; }

    /// <summary>Effective upper bound after any dynamic reference adjustment was applied.</summary>
    public double? Upper { get; set; }

    /// <summary>Effective warning lower bound after any dynamic reference adjustment was applied.</summary>
    public double? WarningLower { get; set; }

    /// <summary>Effective warning upper bound after any dynamic reference adjustment was applied.</summary>
    public double? WarningUpper { get; set; }
}
