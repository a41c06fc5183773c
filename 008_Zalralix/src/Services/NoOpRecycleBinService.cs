/*
 * Implements IRecycleBinService with fixed answers. Each method completes at once with an empty,
 * zero, false or default result, and nothing is kept between calls except RetentionDays. The calls
 * need no particular order.
 */
using Jalsavo.AppearanceElements.Porters.Devices.Spectrometers;

namespace Zalralix.Services;

/// <summary>
/// A recycle bin that is never available. Nothing is recycled, restored or purged,
/// so every measurement stays live.
/// </summary>
public sealed class NoOpRecycleBinService : IRecycleBinService
{
    /// <summary>
    /// Handlers are discarded on add and remove, so subscribers are never called and no reference
    /// to them is held.
    /// </summary>
    public event Action? Changed { add { } remove { } }
    public bool IsAvailable => false;
    /// <summary>
    /// Keeps whatever value is set, starting at 3, but nothing in this class reads it.
    /// </summary>
    public int RetentionDays { get; set; } = 3;

    /// <summary>
    /// The given ids are copied, in order, into the first list, and the other four lists are empty.
    /// A null collection throws from ToList.
    /// </summary>
    public Task<RecycleCheck> Check(string bundleId, IReadOnlyCollection<string> measurementIds) =>
        Task.FromResult(new RecycleCheck(
            measurementIds.ToList(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>()));

    /// <summary>
    /// Reports that zero measurements were recycled, whatever ids are given.
    /// </summary>
    public Task<int> RecycleMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds) => Task.FromResult(0);

    public Task<JobsHolding> GetJobsHoldingReadings(string bundleId) =>
        Task.FromResult(JobsHolding.None);

    /// <summary>
    /// Progress is never reported, and the result is always false.
    /// </summary>
    public Task<bool> RecycleTable(string bundleId, IProgress<(int Done, int Total)>? progress = null) =>
        Task.FromResult(false);

    public Task<IReadOnlyList<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycledMeasurement>> GetMeasurements(string? bundleId = null) =>
        Task.FromResult<IReadOnlyList<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycledMeasurement>>(
            Array.Empty<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycledMeasurement>());

    public Task<IReadOnlyList<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycledTable>> GetTables() =>
        Task.FromResult<IReadOnlyList<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycledTable>>(
            Array.Empty<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycledTable>());

    /// <summary>
    /// Reports a size of zero in all three fields.
    /// </summary>
    public Task<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycleBinSize> GetSize() =>
        Task.FromResult(new Jalsavo.DataVault.Entities.Business.RecycleBin.RecycleBinSize(0L, 0, 0));

    /// <summary>
    /// Returns a newly constructed result with its default values.
    /// </summary>
    public Task<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycleRestoreResult> Restore(IReadOnlyCollection<string> measurementIds) =>
        Task.FromResult(new Jalsavo.DataVault.Entities.Business.RecycleBin.RecycleRestoreResult());

    public Task<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycleRestoreResult> RestoreTable(string bundleId) =>
        Task.FromResult(new Jalsavo.DataVault.Entities.Business.RecycleBin.RecycleRestoreResult());

    public Task<int> Purge(IReadOnlyCollection<string> measurementIds) => Task.FromResult(0);

    public Task<int> PurgeTable(string bundleId) => Task.FromResult(0);

    public Task<int> Empty() => Task.FromResult(0);

    public Task<int> PurgeExpired() => Task.FromResult(0);
}
