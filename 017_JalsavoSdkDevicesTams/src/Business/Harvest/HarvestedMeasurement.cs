namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// A measurement with everything read: the grid, the dose files, and the raw profiles.
/// </summary>
internal sealed record HarvestedMeasurement(
    HarvestCompletion Completion,
    string Bundle,
    IReadOnlyDictionary<string, byte[]> Files,
    HarvestLevel? UpgradeFrom = null);
