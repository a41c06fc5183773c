using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Tams.Business.Tams;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// The Tams harvest capability.
/// </summary>
[GeneratedCode("AutomaticInterface", "")]
public interface ITamsHarvestService
{
    /// <summary>
    /// Single-shot probe of an address returning the instrument found there
    /// (<see cref="TamsInstrumentInfo"/>), or null.
    /// </summary>
    Task<TamsInstrumentInfo?> ProbeInstrument(string address, CancellationToken cancellationToken);

    /// <summary>
    /// Run one harvest job. Returns the accepted job immediately.
    /// </summary>
    HarvestJobSnapshot StartHarvest(HarvestRequest request);

    /// <summary>All jobs since service start.</summary>
    IReadOnlyList<HarvestJobSnapshot> GetJobs();

    /// <summary>One job by id; null when unknown.</summary>
    HarvestJobSnapshot? GetJob(string jobId);

    /// <summary>
    /// Newest job carrying this serial, any state; null when there never was one.
    /// </summary>
    HarvestJobSnapshot? GetLatestJob(string serial);

    /// <summary>The running job for a serial; null when none exists.</summary>
    HarvestJobSnapshot? GetRunningJob(string serial);

    /// <summary>
    /// Cancel a job. Returns the snapshot, or null for an unknown id.
    /// </summary>
    HarvestJobSnapshot? CancelJob(string jobId);

    /// <summary>
    /// The event stream of a job; <paramref name="afterId"/> resumes after a
    /// previously seen event.
    /// </summary>
    IAsyncEnumerable<HarvestEvent> ReadEvents(
        string jobId,
        long afterId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Fetch one result's payload without processing it; null while the
    /// delivery is absent.
    /// </summary>
    HarvestDelivery? GetDelivery(string jobId, string measId);

    /// <summary>
    /// Confirms that a delivery has been consumed.
    /// </summary>
    bool ConfirmDelivery(string jobId, string measId);

    /// <summary>
    /// Enumerate the readable batches at the address; the ids are the handles
    /// <see cref="DeleteBatch"/> takes.
    /// </summary>
    Task<TamsHarvestBatchList> ListBatches(
        string address,
        string serial,
        CancellationToken cancellationToken);

    /// <summary>
    /// Current probe of the link to one instrument.
    /// </summary>
    Task<TamsLinkProbe> ProbeLink(
        string address,
        string serial,
        bool preferWired,
        CancellationToken cancellationToken);

    /// <summary>
    /// Batch deletion on the instrument.
    /// </summary>
    Task<TamsBatchDeletionResult> DeleteBatch(
        TamsBatchDeletionRequest request,
        CancellationToken cancellationToken);
}
