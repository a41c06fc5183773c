namespace Jalsavo.DataVault.Entities.Business.Jobs;

/// <summary>
/// A single calibration point within a node: measurement ID and its nominal value(s).
/// Values is a dictionary keyed by parameter ID (e.g., "gloss60"). Single-parameter nodes have one entry.
/// </summary>
public sealed record JobReading(
    string MeasurementId,
    IReadOnlyDictionary<string, double> Values);
