namespace Jalsavo.DataVault.SyntheticData;

/// <summary>
/// One metric in the synthetic catalog, with its typical value, spread, limits and
/// decimal places. The unit may be omitted.
/// </summary>
public sealed record SyntheticMetric(
    string Id,
    string Name,
    string Component,
    string[] MetricGroups,
    double Mean,
    double Spread,
    double Min,
    double Max,
    int Decimals,
    string? Unit = null);
