namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Outcome vocabulary for an explicit batch-delete request.
/// </summary>
public enum TamsBatchDeletionOutcome
{
    /// <summary>
    /// Only Deleted means the batch is gone; every other value leaves it on the instrument.
    /// </summary>
    Deleted,
    /// <summary>Instrument is not in read-and-delete mode.</summary>
    NotReadAndDeleteMode,
    /// <summary>The batch was not found on the instrument.</summary>
    BatchNotFound,
    /// <summary>The instrument has not finished hashing the batch; retryable.</summary>
    HashesPending,
    /// <summary>The batch is not held locally.</summary>
    NotHeldLocally,
    /// <summary>A running harvest still reads the batch; retry once it ends.</summary>
    HarvestRunning,
    /// <summary>The instrument refused.</summary>
    Refused,
    /// <summary>
    /// The instrument is busy; the request can be retried later.
    /// </summary>
    InstrumentBusy,
    /// <summary>The instrument reported an error.</summary>
    InstrumentFailed
}
