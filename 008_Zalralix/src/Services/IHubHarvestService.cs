namespace Zalralix.Services;

/// <summary>
/// Harvest of measurements from an Elements Hub.
/// </summary>
public interface IHubHarvestService
{
    /// <summary>False when no Hub is configured.</summary>
    bool IsAvailable { get; }

    /// <summary>The device classes that can be harvested.</summary>
    Task<IReadOnlySet<string>> HarvestableDeviceClasses(CancellationToken cancellationToken);

    /// <summary>Batch listing for one device.</summary>
    Task<HubHarvestBatchList> GetBatches(
        string deviceIdentifier, string address, CancellationToken cancellationToken);

    /// <summary>Measures the link to the device.</summary>
    Task<HubLinkSpeed> MeasureLink(
        string deviceIdentifier, CancellationToken cancellationToken);

    /// <summary>Starts the harvest on the Hub and returns the job id.</summary>
    Task<string> Start(
        string deviceIdentifier, HubHarvestStart start, CancellationToken cancellationToken);

    /// <summary>Follows the session's progress as typed events.</summary>
    IAsyncEnumerable<HubHarvestEvent> Follow(
        string deviceIdentifier, string jobId, CancellationToken cancellationToken);

    /// <summary>Downloads one announced measurement.</summary>
    Task<byte[]> Fetch(
        string deviceIdentifier, string jobId, string measId, CancellationToken cancellationToken);

    /// <summary>Confirms one announced measurement stored.</summary>
    Task Confirm(
        string deviceIdentifier, string jobId, string measId, CancellationToken cancellationToken);

    /// <summary>Cancels the device's running session.</summary>
    Task Cancel(string deviceIdentifier, CancellationToken cancellationToken);
}
