/*
 * Implements the harvest contract with no Hub behind it: both queries report absence and every
 * other member fails, so callers should check IsAvailable before starting a harvest.
 */
namespace Zalralix.Services;

/// <summary>
/// The implementation for applications that configure no Hub: nothing is
/// harvestable, and every data-bearing call throws — harvesting presupposes
/// the Hub.
/// </summary>
public sealed class NoOpHubHarvestService : IHubHarvestService
{
    public bool IsAvailable => false;

    /// <summary>
    /// A new empty set is built per call, so every device-class lookup against it is false.
    /// </summary>
    public Task<IReadOnlySet<string>> HarvestableDeviceClasses(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlySet<string>>(new HashSet<string>());

    /// <summary>
    /// These members are not async, so the exception is thrown at call time rather than stored in a
    /// returned Task.
    /// </summary>
    public Task<HubHarvestBatchList> GetBatches(
        string deviceIdentifier, string address, CancellationToken cancellationToken) =>
        throw NotAvailable();

    public Task<HubLinkSpeed> MeasureLink(string deviceIdentifier, CancellationToken cancellationToken) =>
        throw NotAvailable();

    public Task<string> Start(
        string deviceIdentifier, HubHarvestStart start, CancellationToken cancellationToken) =>
        throw NotAvailable();

    /// <summary>
    /// Follow is not an iterator, so it throws when called, before any enumeration begins.
    /// </summary>
    public IAsyncEnumerable<HubHarvestEvent> Follow(
        string deviceIdentifier, string jobId, CancellationToken cancellationToken) => throw NotAvailable();

    public Task<byte[]> Fetch(
        string deviceIdentifier, string jobId, string measId, CancellationToken cancellationToken) =>
        throw NotAvailable();

    public Task Confirm(
        string deviceIdentifier, string jobId, string measId, CancellationToken cancellationToken) =>
        throw NotAvailable();

    public Task Cancel(string deviceIdentifier, CancellationToken cancellationToken) =>
        throw NotAvailable();

    /// <summary>
    /// Each call builds a fresh exception with the same message.
    /// </summary>
    private static InvalidOperationException NotAvailable() =>
        new("No Elements Hub is configured in this application.");
}
