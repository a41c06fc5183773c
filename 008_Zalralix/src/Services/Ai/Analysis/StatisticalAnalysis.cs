using Anthropic.Models.Messages;
using Zalralix.Services.Ai.Tools;

namespace Zalralix.Services.Ai.Analysis;

/// <summary>
/// Result of an outlier scan on one metric.
/// </summary>
public sealed record OutlierResult(
    string Metric,
    string? Unit,
    string Method,
    double LowerFence,
    double UpperFence,
    int Checked,
    int Found,
    IReadOnlyList<Outlier> Outliers);

/// <summary>
/// Correlation between two metrics and the number of pairs it was computed from.
/// </summary>
public sealed record CorrelationPair(
    string A,
    string B,
    double? R,
    int Pairs);

/// <summary>
/// Correlation grid for a scope plus one best-fit line for a focus pair.
/// </summary>
public sealed record CorrelationResult(
    string Scope,
    IReadOnlyList<CorrelationPair> Pairs,
    LinearFit? Fit);

/// <summary>
/// Trend for one group: slope of the chosen statistic per measurement,
/// and the first-fifth to last-fifth averages.
/// </summary>
public sealed record TrendGroup(
    string Group,
    int Count,
    double? SlopePerMeasurement,
    double? RSquared,
    double FirstFifthMean,
    double LastFifthMean,
    double Change,
    double? ChangePercent);

/// <summary>
/// Per-group trends of one metric within a scope.
/// </summary>
public sealed record TrendResult(
    string Metric,
    string? Unit,
    string OrderedBy,
    string Scope,
    IReadOnlyList<TrendGroup> Groups);
