using System.Collections.Generic;

namespace Jalsavo.DataVault.SyntheticData;

/// <summary>
/// What one synthetic device is generated from.
/// </summary>
public sealed record SyntheticDeviceOptions(
    IReadOnlyList<string> MetricGroups,
    int Count = 30,
    int Seed = 20_261_002,
    double SpreadFactor = 1.0,
    SyntheticDeviations? Deviations = null,
    string Batch = "synthetic",
    string SerialNumber = "SYNTH0001",
    int ImageSize = 128);
