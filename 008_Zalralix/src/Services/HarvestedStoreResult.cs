namespace Zalralix.Services;

/// <summary>
/// The outcome of storing a harvested result, with the reimport conflict when there was one.
/// </summary>
public sealed record HarvestedStoreResult(HarvestedStoreKind Kind, string SourceIdentifier, ReimportConflict? Conflict = null);
