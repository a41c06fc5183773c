namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// One row of a free-text value-search result. Carries the compact field key so multiple
/// matches in the same sample are addressable.
/// </summary>
public record CompactFieldMatch(string FieldKey, string Value);
