namespace Jalsavo.DataVault.SyntheticData;

/// <summary>
/// The irregularities a real measurement series is full of: outliers, drift and a
/// changed production batch.
/// </summary>
public sealed record SyntheticDeviations(
    double OutlierShare = 0.0,
    double OutlierSize = 5.0,
    double DriftPerReading = 0.0,
    int BatchSize = 0,
    double BatchShift = 0.0)
{
    /// <summary>No irregularities at all.</summary>
    public static readonly SyntheticDeviations None = new();
}
