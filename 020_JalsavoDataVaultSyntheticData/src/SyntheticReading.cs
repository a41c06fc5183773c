using System.Collections.Generic;

namespace Jalsavo.DataVault.SyntheticData;

/// <summary>One generated reading: its values per metric, whether it is an outlier, and its batch.</summary>
public sealed record SyntheticReading(
    int Index,
    IReadOnlyDictionary<string, double> Values,
    bool Outlier,
    string Batch);
