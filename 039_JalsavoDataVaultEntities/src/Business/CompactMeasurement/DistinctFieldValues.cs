namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// The distinct values observed for a given compact field, used by filter-value pickers.
/// </summary>
public record DistinctFieldValues(
    System.Collections.Generic.IReadOnlyList<object?> Values,
    bool HasBlanks,
    bool Truncated);
