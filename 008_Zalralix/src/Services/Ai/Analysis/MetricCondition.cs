using System.ComponentModel;

namespace Zalralix.Services.Ai.Analysis;

/// <summary>Evaluate a measurement metric against a condition.</summary>
public sealed record MetricCondition(
    [property: Description("Metric id or name.")] string Metric,
    [property: Description("One of lt, le, gt, ge, eq, ne, between, outside, empty, notEmpty.")] string Op,
    [property: Description("The value to compare with; the lower bound for between/outside.")] double? Value = null,
    [property: Description("The upper bound for between/outside.")] double? Value2 = null);
