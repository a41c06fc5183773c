using System.Runtime.CompilerServices;
using ElementsHub.Runs;

namespace Zalralix.Services;

/// <summary>
/// Starts, stops, observes and downloads readings from a device's run. Run
/// execution itself happens on the hub: these methods create and control a run
/// there and stream what it does back.
/// </summary>
/// <remarks>
/// The service is optional: when no hub is configured, a no-op counterpart
/// reports it as unavailable.
/// </remarks>
public interface IHubRunService
{
    /// <summary>
    /// Check this before calling anything other than List. On the no-op service every other member
    /// throws InvalidOperationException.
    /// </summary>
    bool IsAvailable { get; }

    Task<HubRunStatus> Start(string deviceIdentifier, HubRunStart start, CancellationToken cancellationToken);

    Task<HubRunStatus> Get(string deviceIdentifier, string runId, CancellationToken cancellationToken);

    Task<IReadOnlyList<HubRunStatus>> List(string deviceIdentifier, CancellationToken cancellationToken);

    Task<HubRunStatus> Stop(string deviceIdentifier, string runId, CancellationToken cancellationToken);

    /// <summary>Follows the run's events, in order.</summary>
    IAsyncEnumerable<HubRunEvent> Follow(string deviceIdentifier, string runId, long afterId, CancellationToken cancellationToken = default);

    /// <summary>Image-bearing readings currently unconsumed — the backlog a caller recovers.</summary>
    Task<IReadOnlyList<long>> PendingDeliveries(string deviceIdentifier, string runId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Image bytes are addressed by the reading's sequence, not by its event id.
    /// </summary>
    Task<byte[]> Fetch(string deviceIdentifier, string runId, long sequence, CancellationToken cancellationToken);

    /// <summary>
    /// Confirming a sequence is what takes it out of the PendingDeliveries backlog. Fetching alone
    /// does not.
    /// </summary>
    Task Confirm(string deviceIdentifier, string runId, long sequence, CancellationToken cancellationToken);
}

/// <summary>
/// One result a hub run reports, by name, with the id of the metric it belongs to.
/// </summary>
public sealed record HubRunValue(string Name, double Value, string MetricId);

/// <summary>
/// One measurement a hub run captured. The image is fetched separately;
/// <see cref="HasImage"/> says whether there is one.
/// </summary>
public sealed record HubRunReading(
    long Id,
    long Sequence,
    DateTimeOffset Timestamp,
    IReadOnlyList<HubRunValue> Values,
    bool HasImage,
    long Size = 0) : HubRunEvent(Id);

/// <summary>
/// ConsecutiveFailures is reported by the hub as part of the event, so callers can use it without
/// counting failures themselves.
/// </summary>
public sealed record HubRunFailure(
    long Id,
    long Sequence,
    DateTimeOffset Timestamp,
    string Code,
    string Message,
    int ConsecutiveFailures) : HubRunEvent(Id);

/// <summary>
/// The last event of a followed run, carrying the run's final status.
/// </summary>
public sealed record HubRunEnd(long Id, HubRunStatus Status) : HubRunEvent(Id);

/// <summary>
/// The run was interrupted, with the reason, code and message the hub gave.
/// </summary>
public sealed record HubRunInterrupted(long Id, DateTimeOffset Timestamp, string Reason, string Code, string Message) : HubRunEvent(Id);

/// <summary>The device came back and capture continued with the same run.</summary>
public sealed record HubRunResumed(long Id, DateTimeOffset Timestamp, string? DeviceIdentifier) : HubRunEvent(Id);

public sealed class NoOpHubRunService : IHubRunService
{
    public bool IsAvailable => false;

    private static InvalidOperationException NotAvailable() =>
        new("No Elements Hub is configured in this application.");

    /// <summary>
    /// These members are not async, so the exception is raised directly at the call rather than
    /// returned as a faulted task.
    /// </summary>
    public Task<HubRunStatus> Start(string deviceIdentifier, HubRunStart start, CancellationToken cancellationToken)
        => throw NotAvailable();

    public Task<HubRunStatus> Get(string deviceIdentifier, string runId, CancellationToken cancellationToken)
        => throw NotAvailable();

    /// <summary>
    /// Listing is the one call that succeeds without a hub: it returns an empty list so pages can
    /// show "no runs" instead of handling an exception.
    /// </summary>
    public Task<IReadOnlyList<HubRunStatus>> List(string deviceIdentifier, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<HubRunStatus>>([]);

    public Task<HubRunStatus> Stop(string deviceIdentifier, string runId, CancellationToken cancellationToken)
        => throw NotAvailable();

    /// <summary>
    /// This throws when Follow is called, before any enumeration starts, because the method is not
    /// an iterator. A caller that wraps only its await foreach loop in a try block will not catch
    /// it.
    /// </summary>
    public IAsyncEnumerable<HubRunEvent> Follow(string deviceIdentifier, string runId, long afterId, CancellationToken cancellationToken)
        => throw NotAvailable();

    public Task<IReadOnlyList<long>> PendingDeliveries(string deviceIdentifier, string runId, CancellationToken cancellationToken)
        => throw NotAvailable();

    public Task<byte[]> Fetch(string deviceIdentifier, string runId, long sequence, CancellationToken cancellationToken)
        => throw NotAvailable();

    public Task Confirm(string deviceIdentifier, string runId, long sequence, CancellationToken cancellationToken)
        => throw NotAvailable();
}
