namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// One (metricId, value) pair for a measurement.
/// </summary>
public record CompactData(
    string MetricId,
    object? Value);
