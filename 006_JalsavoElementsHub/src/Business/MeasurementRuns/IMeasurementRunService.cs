/*
 * Declares measurement runs per device. Start returns either a status or a refusal; the active run
 * can be looked up, and runs listed, fetched and stopped. Stored events stream after a given id,
 * and deliveries are handled by sequence number: list the pending ones, fetch the bytes, then
 * confirm. Most lookups have nullable results, and the interface also exposes a Root string and a
 * CleanUp call.
 */
namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>Interface of <see cref="MeasurementRunService"/>.</summary>
public interface IMeasurementRunService
{
    string Root { get; }

    Task<(MeasurementRunStatus? Status, MeasurementRequestRefusal? Refusal)> Start(string deviceId, MeasurementRunSettings settings);

    MeasurementRunStatus? GetActiveRun(string deviceIdentifier);

    IReadOnlyList<MeasurementRunStatus> List(string deviceId);

    MeasurementRunStatus? Get(string deviceId, string runId);

    MeasurementRunStatus? Stop(string deviceId, string runId);

    IAsyncEnumerable<StoredMeasurementRunEvent>? ReadEvents(string deviceId, string runId, long afterId, CancellationToken cancellationToken);

    IReadOnlyList<long>? PendingDeliveries(string deviceId, string runId);

    byte[]? GetDelivery(string deviceId, string runId, long sequence);

    bool ConfirmDelivery(string deviceId, string runId, long sequence);

    void CleanUp();
}
