namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// One per measurement that passed hash validation (both hash-mode and size-mode
/// flows). Emitted by <see cref="HarvestCoordinator"/>'s drain stage as each
/// worker's download completes; the consumer (this driver) forwards it into the
/// per-tam fan-out channel.
///
/// MeasId is the device-side manifest ID for the measurement; the consumer maps it
/// back to a local <see cref="SDK.Drivers.Task"/> via the
/// ManifestId-&gt;Task index when one exists (task-scoped harvests only).
/// </summary>
public sealed record HarvestReadyEvent
{
    /// <summary>
    /// Compared with the device manifest ID for this measurement; it is not a local task ID.
    /// </summary>
    public required string MeasId { get; init; }

    /// <summary>
    /// The harvest level this measurement now holds; when UpgradeFrom is set, it is the level it
    /// was promoted to.
    /// </summary>
    public required HarvestLevel Level { get; init; }

    /// <summary>Serial number (or metadata SerialNumber fallback) for display/log use.</summary>
    public required string SourceIdentifier { get; init; }

    /// <summary>Fields echoed from the device row; Timestamp may be null.</summary>
    public required long Size { get; init; }
    /// <summary>
    /// Batch, Count and Timestamp are optional, so a row that lacks them leaves the default 0 or
    /// null.
    /// </summary>
    public int Batch { get; init; }
    public int Count { get; init; }
    public string? Timestamp { get; init; }

    /// <summary>Set when this event re-announces a measurement promoted from a lower harvest level.</summary>
    public HarvestLevel? UpgradeFrom { get; init; }
}
