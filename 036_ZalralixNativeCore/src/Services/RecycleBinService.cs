/*
 * Moves a table's measurements, or the whole table, into a recycle bin; it can restore them,
 * delete them for good on request, or delete them from an hourly timer once they pass a retention
 * period kept in view preferences. Before anything moves, JobReadings scans every job's results
 * for the affected ids. Tables with ManagedBy set are skipped, and an open, unfrozen job holding a
 * reading raises RecycleRefusedException. Every change to the bin runs under one shared semaphore,
 * while the listing calls never take it. After a change, the job service is updated through
 * UpdateRuns, the formula context for the touched bundles is invalidated, and Changed fires.
 */
using System.Linq;
using Zalralix.Services;
using Zalralix.Services.Jobs;
using Zalralix.Services.Provenance;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.DataVault.Entities.Business.RecycleBin;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Moves measurements aside instead of deleting them, and keeps them until
/// they are restored, deleted for good, or older than the retention period.
///
/// Rows whose table is managed by a sync are never moved. Rows that open
/// workflows hold are refused; the workflows are told when held readings
/// leave or come back.
/// </summary>
public sealed class RecycleBinService : IRecycleBinService, IDisposable
{
    /// <summary>
    /// Preference key under which the retention is stored as a double.
    /// </summary>
    private const string RetentionKey = "RecycleBin.RetentionDays";
    /// <summary>
    /// Used when no preference is stored; it already lies inside the 1 to 30 range that
    /// RetentionDays enforces.
    /// </summary>
    public const int DefaultRetentionDays = 3;

    private readonly IDbProvider _db;
    private readonly IMeasurementService _measurements;
    private readonly IViewPreferencesService _preferences;
    private readonly IProvenanceSource? _provenance;
    private readonly IFormulaContextService? _formulaContext;
    private readonly IJobService? _jobs;
    private readonly Timer _expiry;

    // One change at a time, reads never wait for it.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public event Action? Changed;

    public RecycleBinService(
        IDbProvider db,
        IMeasurementService measurements,
        IViewPreferencesService preferences,
        IProvenanceSource? provenance = null,
        IFormulaContextService? formulaContext = null,
        IJobService? jobs = null)
    {
        _jobs = jobs;
        _db = db;
        _measurements = measurements;
        _preferences = preferences;
        _provenance = provenance;
        _formulaContext = formulaContext;
        // The returned task is discarded, so PurgeExpiredQuietly must catch its own failures; the
        // first run comes one minute after construction, then hourly.
        _expiry = new(_ => _ = PurgeExpiredQuietly(), null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
    }

    public bool IsAvailable => true;

    public int RetentionDays
    {
        // The stored double is rounded, then clamped: 2.6 gives 3, 45 gives 30, 0 gives 1.
        get => Math.Clamp((int)Math.Round(_preferences.GetDouble(RetentionKey, DefaultRetentionDays)), 1, 30);
        // Clamped before storing, so setting 0 saves 1 and setting 90 saves 30.
        set => _preferences.SetDouble(RetentionKey, Math.Clamp(value, 1, 30));
    }

    /// <summary>
    /// Throws while no vault is open; public methods await WaitForInitialization before reaching
    /// it.
    /// </summary>
    private string VaultId => _db.VaultId ?? throw new InvalidOperationException("Database not initialized");

    /// <summary>
    /// Splits a Recycle's measurements into those that can be recycled and
    /// those jobs hold, and names the workflows about to lose data.
    /// </summary>
    public async Task<RecycleCheck> Check(string bundleId, IReadOnlyCollection<string> measurementIds)
    {
        await _db.WaitForInitialization();

        // An ordinal set, so repeated ids count once and matching is exact, case included.
        var ids = measurementIds.ToHashSet(StringComparer.Ordinal);
        var (linked, jobs, open) = await JobReadings(ids);

        var references = new List<string>();
        var bundle = await _measurements.GetMeasurementBundle(bundleId);
        if (bundle is not null)
        {
            // Only active tolerances count; each one whose reference measurement is among the ids
            // adds its name, so the caller can see which references would lose their measurement.
            foreach (var stored in bundle.ReferenceTolerances.Where(stored => stored.IsActive))
            {
                var tolerance = await _db.ComparisonDb.GetReferenceConfig(VaultId, stored.ToleranceId);
                if (tolerance?.MeasurementId is { } referenceId && ids.Contains(referenceId))
                    references.Add(tolerance.Name);
            }
        }

        // Deletable is always the full request, duplicates kept; JobLinked keeps the request's
        // order, filtered to ids some job holds.
        return new(
            Deletable: measurementIds.ToList(),
            JobLinked: measurementIds.Where(linked.Contains).ToList(),
            jobs,
            references,
            open);
    }

    /// <summary>The readings a table's measurements hold in workflow results, even frozen ones.</summary>
    public async Task<JobsHolding> GetJobsHoldingReadings(string bundleId)
    {
        await _db.WaitForInitialization();
        // Covers every measurement of the table, so any job whose results hold any of them is
        // named; open lists only those whose window is open and that are not frozen.
        var ids = (await _db.MeasurementsDb.GetCompactMeasurementIds(VaultId, bundleId)).ToHashSet(StringComparer.Ordinal);
        var (_, jobs, open) = await JobReadings(ids);
        return new(jobs, open);
    }

    public async Task<int> RecycleMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds)
    {
        var check = await Check(bundleId, measurementIds);

        // A managed table returns 0 without moving rows or raising Changed.
        if (await IsManaged(bundleId))
        {
            RLog.Warning("Recycle bin: table {BundleId} is managed by a sync; its rows are not deleted.", bundleId);
            return 0;
        }

        // Jobs that still measure or review cannot lose the readings they are
        // working on.
        if (check.OpenJobNames.Count > 0)
            throw new RecycleRefusedException(check.OpenJobNames);

        var table = (await _measurements.GetMeasurementBundle(bundleId))?.Name;
        var deletedBy = _provenance?.Current?.Name;

        var moved = 0;
        // Jobs are told with leaving: true before the move, and again with leaving: false in the
        // finally block, whether the move succeeded or threw.
        if (check.JobLinked.Count > 0)
            await UpdateRuns(check.JobLinked, deletedBy, table, leaving: true);
        // The gate covers only the database move; both UpdateRuns calls run outside it.
        await _gate.WaitAsync();
        try
        {
            moved = await _db.MeasurementsDb.RecycleMeasurements(VaultId, bundleId, check.Deletable, deletedBy);
        }
        finally
        {
            _gate.Release();
            if (check.JobLinked.Count > 0)
                await UpdateRuns(check.JobLinked, deletedBy, table, leaving: false);
        }

        // Caches and listeners are notified only when at least one row actually moved.
        if (moved > 0)
            Announce(bundleId);
        return moved;
    }

    public async Task<bool> RecycleTable(string bundleId, IProgress<(int Done, int Total)>? progress = null)
    {
        await _db.WaitForInitialization();

        if (await IsManaged(bundleId))
        {
            RLog.Warning("Recycle bin: table {BundleId} is managed by a sync and is not deleted.", bundleId);
            return false;
        }

        var ids = (await _db.MeasurementsDb.GetCompactMeasurementIds(VaultId, bundleId)).ToHashSet(StringComparer.Ordinal);
        // Checks the readings of the whole table, so one open job holding a single reading refuses
        // the entire table.
        var (linked, _, open) = await JobReadings(ids);
        if (open.Count > 0)
            throw new RecycleRefusedException(open);

        var table = (await _measurements.GetMeasurementBundle(bundleId))?.Name;
        var deletedBy = _provenance?.Current?.Name;
        var moved = false;
        if (linked.Count > 0)
            await UpdateRuns(linked, deletedBy, table, leaving: true);
        await _gate.WaitAsync();
        try
        {
            moved = await _db.MeasurementsDb.RecycleBundle(VaultId, bundleId, deletedBy, progress);
        }
        finally
        {
            _gate.Release();
            if (linked.Count > 0)
                await UpdateRuns(linked, deletedBy, table, leaving: false);
        }

        if (moved)
            Announce(bundleId);
        return moved;
    }

    public async Task<IReadOnlyList<RecycledMeasurement>> GetMeasurements(string? bundleId = null)
    {
        await _db.WaitForInitialization();
        return await _db.MeasurementsDb.GetRecycledMeasurements(VaultId, bundleId);
    }

    public async Task<IReadOnlyList<RecycledTable>> GetTables()
    {
        await _db.WaitForInitialization();
        return await _db.MeasurementsDb.GetRecycledTables(VaultId);
    }

    public async Task<RecycleBinSize> GetSize()
    {
        await _db.WaitForInitialization();
        return await _db.MeasurementsDb.GetRecycleBinSize(VaultId);
    }

    public async Task<RecycleRestoreResult> Restore(IReadOnlyCollection<string> measurementIds)
    {
        await _db.WaitForInitialization();
        RecycleRestoreResult result;
        List<string> bundles;
        await _gate.WaitAsync();
        try
        {
            // Bundles are looked up before the restore, while the items are still listed in the
            // bin, and under the gate so no other change slips in between.
            bundles = await BundlesOf(measurementIds);
            result = await _db.MeasurementsDb.RestoreMeasurements(VaultId, measurementIds);
        }
        finally
        {
            _gate.Release();
        }
        // Passes no id list to the job service, unlike the recycle paths, which pass the linked
        // ids.
        await UpdateRuns(null);
        // Announces even when nothing was restored, so Changed fires for every restore call.
        Announce(bundles);
        return result;
    }

    public async Task<RecycleRestoreResult> RestoreTable(string bundleId)
    {
        await _db.WaitForInitialization();
        RecycleRestoreResult result;
        await _gate.WaitAsync();
        try
        {
            result = await _db.MeasurementsDb.RestoreBundle(VaultId, bundleId);
        }
        finally
        {
            _gate.Release();
        }
        await UpdateRuns(null);
        Announce(bundleId);
        return result;
    }

    public async Task<int> Purge(IReadOnlyCollection<string> measurementIds)
    {
        await _db.WaitForInitialization();
        return await Purging(() => BundlesOf(measurementIds),
            () => _db.MeasurementsDb.PurgeRecycledMeasurements(VaultId, measurementIds), always: true);
    }

    public async Task<int> PurgeTable(string bundleId)
    {
        await _db.WaitForInitialization();
        // The bundle list is just the given id; no lookup is needed.
        return await Purging(() => Task.FromResult<List<string>>([bundleId]),
            () => _db.MeasurementsDb.PurgeRecycledBundle(VaultId, bundleId), always: true);
    }

    public async Task<int> Empty()
    {
        await _db.WaitForInitialization();
        // A MaxValue cutoff purges every entry in the bin whatever its age.
        return await Purging(() => BundlesOf(null), () => _db.MeasurementsDb.PurgeRecycledBefore(VaultId, DateTimeOffset.MaxValue), always: true);
    }

    public async Task<int> PurgeExpired()
    {
        await _db.WaitForInitialization();
        var expired = await Purging(() => BundlesOf(null),
            () => _db.MeasurementsDb.PurgeRecycledBefore(VaultId, DateTimeOffset.UtcNow.AddDays(-RetentionDays)), always: false);
        if (expired > 0)
            RLog.Info("Recycle bin: {Count} measurement(s) older than {Days} day(s) deleted for good.", expired, RetentionDays);
        return expired;
    }

    /// <summary>
    /// The bundle list is taken under the gate and before the purge, while the entries still exist;
    /// invalidation and UpdateRuns run only if something was purged, and unlike Announce this does
    /// not call NotifyBundleMeasurementsChanged.
    /// </summary>
    private async Task<int> Purging(Func<Task<List<string>>> bundlesConcerned, Func<Task<int>> purge, bool always)
    {
        await _gate.WaitAsync();
        int purged;
        List<string> bundles;
        try
        {
            bundles = await bundlesConcerned();
            purged = await purge();
        }
        finally
        {
            _gate.Release();
        }
        if (purged > 0)
        {
            foreach (var bundleId in bundles)
                _formulaContext?.InvalidateBundle(bundleId);

            await UpdateRuns(null);
        }
        if (always || purged > 0)
            Changed?.Invoke();
        return purged;
    }

    private async Task<List<string>> BundlesOf(IReadOnlyCollection<string>? measurementIds)
    {
        // A null bundle filter reads the whole bin; a null measurementIds keeps every item, giving
        // each bundle that has anything recycled, once.
        var items = await _db.MeasurementsDb.GetRecycledMeasurements(VaultId, null);
        return items
            .Where(item => measurementIds is null || measurementIds.Contains(item.MeasurementId))
            .Select(item => item.BundleId)
            .Distinct()
            .ToList();
    }

    private async Task<bool> IsManaged(string bundleId)
    {
        var bundle = await _measurements.GetMeasurementBundle(bundleId);
        // Any non-null ManagedBy value marks the table as managed.
        return bundle?.ManagedBy is not null;
    }

    /// <summary>
    /// Of the measurements concerned, those jobs hold, the jobs that hold
    /// them, and the workflows that are still open and so can lose them.
    /// </summary>
    private async Task<(HashSet<string> Linked, IReadOnlyList<string> Jobs, IReadOnlyList<string> Open)> JobReadings(IReadOnlySet<string> ids)
    {
        var linked = new HashSet<string>(StringComparer.Ordinal);
        var jobs = new List<string>();
        var open = new List<string>();
        try
        {
            foreach (var job in await _db.JobDb.GetJobs(VaultId))
            {
                // Collects the requested ids that appear in any of this job's results: a job
                // holding m1 in one result and m2 in another, with its window open and not frozen,
                // adds both to linked and its name once to jobs and once to open.
                var readings = job.Results.SelectMany(result => result.MeasurementIds).Where(ids.Contains).ToList();
                if (readings.Count == 0)
                    continue;

                linked.UnionWith(readings);
                jobs.Add(job.Name);
                if (OpenJobWindows.IsOpen(job.Identifier) && !JobDataLoss.IsFrozen(job))
                    open.Add(job.Name);
            }
        }
        catch (NotSupportedException)
        {
            // A vault that cannot record workflows holds none of the readings.
        }
        return (linked, jobs, open);
    }

    /// <summary>A change to the bin's contents has to be told to the workflows too.</summary>
    private async Task UpdateRuns(IReadOnlyCollection<string>? touched, string? deletedBy = null, string? table = null, bool leaving = false)
    {
        // Without a job service there is nothing to tell, and the bin change stands on its own.
        if (_jobs is null)
            return;
        try
        {
            await _jobs.UpdateDataState(touched, deletedBy, table, leaving);
        }
        catch (Exception e) when (e is not OperationCanceledException and not NotSupportedException)
        {
            RLog.Warning("Recycle bin: the workflow runs could not be updated: {Message}", e.Message);
        }
        catch (NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Put the jobs and the bin back in step.
    /// </summary>
    public async Task ReconcileRuns()
    {
        await _db.WaitForInitialization();
        var items = await _db.MeasurementsDb.GetRecycledMeasurements(VaultId, null);
        // Sends the id of every measurement currently in the bin.
        await UpdateRuns(items.Select(item => item.MeasurementId).ToList());
    }

    private async Task PurgeExpiredQuietly()
    {
        try
        {
            // Returns at once while no vault is open instead of waiting in WaitForInitialization
            // or throwing from VaultId.
            if (_db.VaultId is null)
                return;
            // Expired entries go first, so the reconcile sends only the ids still left in the bin.
            await PurgeExpired();
            await ReconcileRuns();
        }
        catch (Exception e)
        {
            RLog.Warning("Recycle bin: expired entries could not be deleted: {Message}", e.Message);
        }
    }

    /// <summary>
    /// With params over IEnumerable, callers can pass a single id or a list; Changed fires once
    /// even when the list is empty.
    /// </summary>
    private void Announce(params IEnumerable<string> bundleIds)
    {
        foreach (var bundleId in bundleIds)
        {
            _formulaContext?.InvalidateBundle(bundleId);
            _measurements.NotifyBundleMeasurementsChanged(bundleId);
        }
        Changed?.Invoke();
    }

    public void Dispose()
    {
        _expiry.Dispose();
        _gate.Dispose();
    }
}
