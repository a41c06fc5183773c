namespace Zalralix.Services;

/// <summary>
/// One measurement announced by the Hub, with what the caller needs to
/// fetch and store it.
/// <c>UpgradeFrom</c>, when not null, names the local measurement this one
/// replaces.
/// </summary>
public sealed record HubHarvestReady(
    long Id,
    string MeasId,
    string Level,
    string SourceIdentifier,
    long Size,
    int Batch,
    int Count,
    string Timestamp,
    string? UpgradeFrom = null) : HubHarvestEvent(Id);
