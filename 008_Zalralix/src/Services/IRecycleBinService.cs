using Jalsavo.DataVault.Entities.Business.RecycleBin;

namespace Zalralix.Services;

/// <summary>
/// The database's recycle bin: measurements and tables are moved here instead of being deleted, and stay
/// for <see cref="RetentionDays"/> before they are purged.
/// </summary>
public interface IRecycleBinService
{
    event Action? Changed;

    /// <summary>False where the database has no recycle bin; nothing is deleted then.</summary>
    bool IsAvailable { get; }

    int RetentionDays { get; set; }

    Task<RecycleCheck> Check(string bundleId, IReadOnlyCollection<string> measurementIds);

    Task<int> RecycleMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds);

    Task<JobsHolding> GetJobsHoldingReadings(string bundleId);

    Task<bool> RecycleTable(string bundleId, IProgress<(int Done, int Total)>? progress = null);

    Task<IReadOnlyList<RecycledMeasurement>> GetMeasurements(string? bundleId = null);

    Task<IReadOnlyList<RecycledTable>> GetTables();

    Task<RecycleBinSize> GetSize();

    Task<RecycleRestoreResult> Restore(IReadOnlyCollection<string> measurementIds);

    Task<RecycleRestoreResult> RestoreTable(string bundleId);

    Task<int> Purge(IReadOnlyCollection<string> measurementIds);

    Task<int> PurgeTable(string bundleId);

    Task<int> Empty();

    Task<int> PurgeExpired();
}
