namespace Zalralix.Services;

using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Executing a measurement Program through the Elements Hub - Zalralix starts,
/// observes and stops it.
/// </summary>
public interface IHubRunService
{
    /// <summary>
    /// False when there is no hub to run through; the other members are not to be used then.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>Starts a job, or returns the one it already runs.</summary>
    Task<HubRunStatus> Start(string deviceIdentifier, HubRunStart start, CancellationToken cancellationToken);

    /// <summary>
    /// The status of one job by its run ID.
    /// </summary>
    Task<HubRunStatus> Get(string deviceIdentifier, string runId, CancellationToken cancellationToken);

    /// <summary>
    /// Every job the hub holds for this instrument.
    /// </summary>
    Task<IReadOnlyList<HubRunStatus>> List(string deviceIdentifier, CancellationToken cancellationToken);

    /// <summary>Stops a running job. Returns how far it got.</summary>
    Task<HubRunStatus> Stop(string deviceIdentifier, string runId, CancellationToken cancellationToken);

    /// <summary>Follows a job from the events after <paramref name="afterId"/>.
    /// Completes when the job finishes.</summary>
    IAsyncEnumerable<HubRunEvent> Follow(string deviceIdentifier, string runId, long afterId, CancellationToken cancellationToken);

    /// <summary>Sequences this job has delivered but not yet been told were
    /// received.</summary>
    Task<IReadOnlyList<long>> PendingDeliveries(string deviceIdentifier, string runId, CancellationToken cancellationToken);

    /// <summary>The image a delivered measurement carries, or empty when it has
    /// none.</summary>
    Task<byte[]> Fetch(string deviceIdentifier, string runId, long sequence, CancellationToken cancellationToken);

    /// <summary>Tells the hub a measurement has been received, so it may be let go
    /// of.</summary>
    Task Confirm(string deviceIdentifier, string runId, long sequence, CancellationToken cancellationToken);
}
