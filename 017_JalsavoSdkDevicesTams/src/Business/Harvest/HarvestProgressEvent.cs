namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Throttled progress ping emitted by the coordinator while a harvest is running.
/// Decouples the coordinator from <see cref="SDK.Drivers.Task"/>: the driver
/// consumer is the only thing that knows how to push a localised progress update
/// onto a Task (and only fires for task-scoped harvests anyway).
///
/// Counters are snapshotted under the coordinator's progress lock so consumers
/// see the same consistent state the periodic log block reports — by the time
/// this event fires, the manifest diff has been applied and downloads have
/// progressed past whatever was in the manifest.
/// </summary>
public sealed record HarvestProgressEvent
{
    /// <summary>
    /// Total measurements the device advertised.
    /// <c>null</c> = manifest fetch hasn't completed yet (initial transient state).
    /// 0 = device genuinely has no measurements.
    /// </summary>
    public int? MeasurementsInManifest { get; init; }
    /// <summary>
    /// Like the other counters, this is copied from one snapshot, so the counts agree with each
    /// other and with the periodic log block.
    /// </summary>
    public int MeasurementsAlreadyHeld { get; init; }
    public int MeasurementsHarvested { get; init; }
    public int MeasurementsHashPending { get; init; }
    /// <summary>
    /// From fills this from FailedMeasurements.Count, the number of entries in the snapshot's
    /// failure list at the moment it was taken.
    /// </summary>
    public int MeasurementsFailed { get; init; }
    /// <summary>
    /// Announced and fetched are reported separately, so a consumer should not assume they match at
    /// any given moment.
    /// </summary>
    public int MeasurementsAnnounced { get; init; }
    public int MeasurementsFetched { get; init; }
    /// <summary>
    /// This is a long because a whole harvest can move more bytes than an int can hold.
    /// </summary>
    public long BytesDownloaded { get; init; }

    /// <summary>
    /// Coordinator-computed progress fraction in [0, 1], or <c>null</c> when the
    /// figure is indeterminate (manifest not yet fetched, 0 items, or hash-only
    /// pass still measuring items vs bytes).
    /// </summary>
    public double? Progress { get; init; }

    /// <summary>
    /// Device-side MeasId currently being downloaded/hashed by a worker, or
    /// <c>null</c> during the snapshot/session phases when nothing is in flight.
    /// </summary>
    public string? CurrentMeasurement { get; init; }

    /// <summary>
    /// Pre-formatted human-readable status line (e.g. "Harvesting 247 / 590
    /// (4.2 KB/s)").
    /// </summary>
    public string? ProgressLabel { get; init; }

    /// <summary>
    /// Snapshot a "now" view of the coordinator running job.
    /// </summary>
    public static HarvestProgressEvent From(HarvestJobSnapshot snapshot) => new()
    {
        MeasurementsInManifest = snapshot.MeasurementsInManifest,
        MeasurementsAlreadyHeld = snapshot.MeasurementsAlreadyHeld,
        MeasurementsHarvested = snapshot.MeasurementsHarvested,
        MeasurementsHashPending = snapshot.MeasurementsHashPending,
        MeasurementsFailed = snapshot.FailedMeasurements.Count,
        MeasurementsAnnounced = snapshot.MeasurementsAnnounced,
        MeasurementsFetched = snapshot.MeasurementsFetched,
        BytesDownloaded = snapshot.BytesDownloaded,
        Progress = snapshot.Progress,
        CurrentMeasurement = snapshot.CurrentMeasurement,
        ProgressLabel = snapshot.ProgressLabel
    };
}
