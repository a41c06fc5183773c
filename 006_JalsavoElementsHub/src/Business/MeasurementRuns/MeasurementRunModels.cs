/*
 * Defines immutable records for a measurement run: a status snapshot of a run tied to a device,
 * one value in a reading, and event records for a reading, a failure and an interruption. All
 * members are init-only, so a changed snapshot needs a new instance, for example from a with
 * expression, and every required member must be set in each object initializer.
 */
namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

public sealed record MeasurementRunStatus
{
    public required string Identifier { get; init; }

    public required string DeviceIdentifier { get; init; }

    public required string DeviceClass { get; init; }

    public required string SerialNumber { get; init; }

    public required MeasurementRunSettings Settings { get; init; }

    public MeasurementRunState State { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Nullable, so a snapshot can carry no end time; nothing in this record ties it to State.
    /// </summary>
    public DateTimeOffset? EndedAt { get; init; }

    public MeasurementRunEndReason? EndReason { get; init; }

    public long Readings { get; init; }

    public long Failures { get; init; }

    public int ConsecutiveFailures { get; init; }

    public MeasurementRunError LastError { get; init; }

    public long LastSequence { get; init; }

    public double ReadingsPerSecond { get; init; }

    public int PendingDeliveries { get; init; }

    public string ConnectedDeviceIdentifier { get; init; }

    public int Interruptions { get; init; }

    /// <summary>
    /// Waiting (recovering its device) counts as active as well as Running; any state added later is
    /// treated as inactive unless it is added to this pattern.
    /// </summary>
    public bool IsActive => State is MeasurementRunState.Running or MeasurementRunState.Waiting;
}

/// <summary>
/// MetricId defaults to null, so callers may omit it when constructing a value.
/// </summary>
public sealed record MeasurementRunValue(string Name, double Value, string MetricId = null);

public sealed record MeasurementRunReadingEvent
{
    public required long Sequence { get; init; }

    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Record equality compares this list with the list's own Equals, so events holding equal
    /// values in separate lists may compare unequal.
    /// </summary>
    public required IReadOnlyList<MeasurementRunValue> Values { get; init; }

    public bool HasImage { get; init; }

    public long Size { get; init; }
}

public sealed record MeasurementRunFailureEvent
{
    public required long Sequence { get; init; }

    public required DateTimeOffset Timestamp { get; init; }

    public required string Code { get; init; }

    public required string Message { get; init; }

    public int ConsecutiveFailures { get; init; }
}

public sealed record MeasurementRunInterruptedEvent
{
    public required DateTimeOffset Timestamp { get; init; }

    public required MeasurementRunInterruptionReason Reason { get; init; }

    /// <summary>
    /// Unlike the failure event, code and message are optional here.
    /// </summary>
    public string Code { get; init; }

    public string Message { get; init; }
}
