namespace Zalralix.Services;

/// <summary>
/// Background harvesting through the Elements Hub.
/// </summary>
/// <remarks>
/// Listing and fetching live here; <see cref="Start"/> and <see cref="Cancel"/> wrap the
/// hub's own background-harvest job.
/// </remarks>
public interface IHubHarvestService
{
    /// <summary>
    /// False when the hub offers no harvesting; the other members are not to be used then.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// The Device Classes the Elements Hub can harvest from.
    /// </summary>
    Task<IReadOnlySet<string>> HarvestableDeviceClasses(CancellationToken cancellationToken);

    /// <summary>
    /// The counts the running jobs have taken, by the instrument they harvest
    /// from.
    /// </summary>
    /// <remarks>
    /// Keyed by Device Address alongside the Device Class, because a subscription
    /// is <i>per instrument</i>.
    /// </remarks>
    Task<HubHarvestBatchList> GetBatches(string deviceIdentifier, string address, CancellationToken cancellationToken);

    /// <summary>
    /// A measured link speed to the instrument.
    /// </summary>
    Task<HubLinkSpeed> MeasureLink(string deviceIdentifier, CancellationToken cancellationToken);

    /// <summary>
    /// Starts a background harvest of <c>deviceIdentifier</c>, or returns the one
    /// already running.
    /// </summary>
    Task<string> Start(string deviceIdentifier, HubHarvestStart start, CancellationToken cancellationToken);

    /// <summary>
    /// Finished measurements as they appear on the hub - live, as each
    /// becomes available rather than once at the end.
    /// </summary>
    IAsyncEnumerable<HubHarvestEvent> Follow(string deviceIdentifier, string jobId, CancellationToken cancellationToken);

    /// <summary>The image a harvested measurement carries, or empty when it has
    /// none.</summary>
    Task<byte[]> Fetch(string deviceIdentifier, string jobId, string measId, CancellationToken cancellationToken);

    /// <summary>Tells the hub a measurement has been safely handled, so it can be
    /// let go of.</summary>
    Task Confirm(string deviceIdentifier, string jobId, string measId, CancellationToken cancellationToken);

    /// <summary>Stops the background harvest of <c>deviceIdentifier</c>.</summary>
    Task Cancel(string deviceIdentifier, CancellationToken cancellationToken);
}
