namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// One row of a bundle-defaults search result — pairs a bundle id with the
/// compact field key whose value matched the search.
/// </summary>
public record BundleDefaultMatch(string BundleId, string FieldKey);
