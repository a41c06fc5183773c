namespace ElementsHub.Runs;

/// <summary>
/// A run on the hub as its API reports it (<c>/v1/devices/{id}/runs</c>). States and end reasons are the
/// hub's lower-case names ("starting", "running", "recovering", "completed"...).
/// </summary>
public sealed record HubRunStatus(
    string Identifier,
    string DeviceIdentifier,
    string DeviceClass,
    string SerialNumber,
    string State,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt = null,
    string? EndReason = null,
    long Readings = 0,
    long Failures = 0,
    int ConsecutiveFailures = 0,
    string? LastErrorCode = null,
    string? LastErrorMessage = null,
    long LastSequence = 0,
    double ReadingsPerSecond = 0,
    string? ConnectedDeviceIdentifier = null,
    int Interruptions = 0,
    int PendingDeliveries = 0)
{
    /// <summary>Whether the run still captures.</summary>
    public bool IsActive => State is "starting" or "running" or "recovering";
}

/// <summary>What a run is started with.</summary>
public sealed record HubRunStart
{
    public string MeasurementKey { get; init; } = "measure";
    public string? ProfileId { get; init; }
    public int? Count { get; init; }
    public double? DurationSeconds { get; init; }
    public int? IntervalMs { get; init; }
    public string ImageMode { get; init; } = "none";
    public int? ImageEveryN { get; init; }
    public int MaxConsecutiveFailures { get; init; } = 3;
    public string? Name { get; init; }
    public string? Batch { get; init; }
    public bool AutoResume { get; init; } = true;
    public int? MinimumFreeDiskMb { get; init; }
}

/// <summary>One event of a followed run, by its event id.</summary>
public abstract record HubRunEvent(long Id);
