/*
 * Measures how much disk space a vault uses and keeps a cache of per-measurement size entries in a
 * storage database. GetOverview walks the vault folder on a thread-pool task, and
 * GetBundleSummaries totals the cached entries for each bundle. StartAnalysis starts one
 * background pass at a time, guarded by a one-slot semaphore. The pass prunes cache rows for
 * bundles and measurements that no longer exist, lists the uncached measurement ids, then measures
 * them and upserts the results in batches while raising progress, per-bundle and completion
 * events. Every public method waits for the provider's initialization before it touches VaultId or
 * the stores.
 */
using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services;

namespace Zalralix.NativeCore.Services;

public class StorageAnalysisService(IDbProvider? dbProvider) : IStorageAnalysisService
{
    private IDbProvider? _dbProvider = dbProvider;

    /// <summary>
    /// Size entries are flushed to disk in batches of this many at a time. Large vaults analyse
    /// thousands of measurements; a batch is the unit of progress that survives an interrupted run,
    /// so a crash or a page navigation mid-analysis loses at most one batch of work.
    /// </summary>
    private const int UpsertBatchSize = 64;

    /// <summary>
    /// One-slot gate taken with a zero timeout in StartAnalysis and released only in the background
    /// task's finally block, so it is held for the whole run and not just for the call.
    /// </summary>
    private readonly SemaphoreSlim _analysisGate = new(1, 1);
    private CancellationTokenSource? _analysisCancellation;

    /// <summary>
    /// Read again on every access, and throws when the provider has no vault id.
    /// </summary>
    private string VaultId => _dbProvider!.VaultId ?? throw new InvalidOperationException("Database not initialized");

    public bool IsAnalysisRunning { get; private set; }

    public event EventHandler<string>? BundleAnalyzed;
    public event EventHandler<double>? AnalysisProgressChanged;
    public event EventHandler? AnalysisCompleted;

    public async Task<VaultStorageOverview> GetOverview()
    {
        await _dbProvider!.WaitForInitialization();

        return await Task.Run(() =>
        {
            var vaultPath = _dbProvider.VaultPath;
            // Both the database file and the Files folder sit under the vault path, so TotalBytes
            // already includes DatabaseBytes and AttachmentBytes.
            var databasePath = Path.Combine(vaultPath, "local-measurements.db");
            var filesPath = Path.Combine(vaultPath, "Files");

            return new VaultStorageOverview
            {
                VaultPath = vaultPath,
                TotalBytes = GetDirectorySize(vaultPath),
                DatabaseBytes = File.Exists(databasePath) ? new FileInfo(databasePath).Length : 0,
                AttachmentBytes = GetDirectorySize(filesPath)
            };
        });
    }

    /// <summary>
    /// Sums every file under the given directory. Files that vanish mid-scan (attachment
    /// extraction, compaction) are skipped rather than failing the whole overview.
    /// </summary>
    private static long GetDirectorySize(string path)
    {
        // A missing directory counts as zero; for example, a vault with no Files folder reports
        // AttachmentBytes of 0.
        if (!Directory.Exists(path))
            return 0;

        long total = 0;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                total += new FileInfo(file).Length;
            }
            catch (IOException)
            {
                // The file may have been deleted or moved since it was enumerated.
            }
        }

        return total;
    }

    public async Task<IReadOnlyList<BundleSizeSummary>> GetBundleSummaries()
    {
        await _dbProvider!.WaitForInitialization();

        var entries = await _dbProvider.StorageDb.GetSizeEntries(VaultId);

        // Only bundles with at least one cached entry appear here, so a bundle that was never
        // analysed is absent rather than listed with zero. For example, three entries with
        // FileCount 2, 0 and 1 give AnalyzedCount 3 and FileCount 3.
        return entries.GroupBy(entry => entry.BundleId)
            .Select(group => new BundleSizeSummary
            {
                BundleId = group.Key,
                AnalyzedCount = group.Count(),
                DocumentBytes = group.Sum(entry => entry.DocumentBytes),
                FileBytes = group.Sum(entry => entry.FileBytes),
                FileCount = group.Sum(entry => entry.FileCount)
            })
            .ToList();
    }

    public async Task<IReadOnlyList<MeasurementSizeEntry>> GetMeasurementSizes(string bundleId)
    {
        await _dbProvider!.WaitForInitialization();

        return await _dbProvider.StorageDb.GetSizeEntriesForBundle(VaultId, bundleId);
    }

    public async Task StartAnalysis(bool forceRefresh = false)
    {
        await _dbProvider!.WaitForInitialization();

        // At most one analysis runs at a time. Concurrent callers (panel, legacy trigger and
        // orphan commands can overlap) are ignored rather than queued.
        if (!await _analysisGate.WaitAsync(0))
            return;

        // The flag and the token source are set before the work is queued, so CancelAnalysis can
        // reach this run as soon as StartAnalysis returns.
        IsAnalysisRunning = true;
        var cancellation = new CancellationTokenSource();
        _analysisCancellation = cancellation;

        // Fire and forget: the returned Task completes once the work is queued, and the end of the
        // run is signalled only through AnalysisCompleted.
        _ = Task.Run(async () =>
        {
            try
            {
                await RunAnalysis(forceRefresh, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancelled analysis still keeps everything analysed and flushed so far;
                // the next run simply continues where it stopped.
            }
            catch (Exception exception)
            {
                RLog.Error(exception, "Storage analysis failed");
            }
            finally
            {
                // State is cleared and the gate released before AnalysisCompleted is raised, so a
                // handler can start a new analysis straight away.
                IsAnalysisRunning = false;
                _analysisCancellation = null;
                cancellation.Dispose();
                _analysisGate.Release();
                AnalysisCompleted?.Invoke(this, EventArgs.Empty);
            }
        });
    }

    public void CancelAnalysis()
    {
        // Does nothing when no run is active; otherwise the run stops at its next
        // ThrowIfCancellationRequested check or inside GetMeasurementStorageInfo.
        _analysisCancellation?.Cancel();
    }

    /// <summary>
    /// Works in phases: optional clear, pruning of orphaned rows, planning of the missing ids with
    /// exact totals, then measurement with batched upserts.
    /// </summary>
    private async Task RunAnalysis(bool forceRefresh, CancellationToken cancellationToken)
    {
        var vaultId = VaultId;
        var storageDb = _dbProvider!.StorageDb;
        var measurementsDb = _dbProvider.MeasurementsDb;

        // Rebuild mode forgets everything measured so far.
        if (forceRefresh)
            await storageDb.ClearSizeEntries(vaultId);

        // Bundles without an Identifier are skipped completely, because no cache row could be
        // keyed to them.
        var bundles = (await measurementsDb.GetMeasurementBundles(vaultId))
            .Where(bundle => bundle.Identifier != null)
            .ToList();

        var bundleIds = bundles.Select(bundle => bundle.Identifier!).ToHashSet();
        // Read after the optional clear, so in rebuild mode this is empty and every measurement
        // counts as missing.
        var cachedEntries = await storageDb.GetSizeEntries(vaultId);

        // Drop cache rows belonging to bundles that no longer exist.
        foreach (var orphanedBundleId in cachedEntries.Select(entry => entry.BundleId).Distinct()
                     .Where(id => !bundleIds.Contains(id)))
        {
            await storageDb.DeleteSizeEntriesForBundle(vaultId, orphanedBundleId);
        }

        // Orphaned bundles are still keys here, but they are never looked up, because only live
        // bundles are iterated below.
        var cachedByBundle = cachedEntries.GroupBy(entry => entry.BundleId)
            .ToDictionary(group => group.Key, group => group.Select(entry => entry.MeasurementId).ToHashSet());

        // Determine the work up front so the badge can show exact progress. Cached vaults
        // stream one small compact read per bundle and otherwise stay untouched.
        var missingByBundle = new List<(string BundleId, List<string> MeasurementIds)>();
        var totalMissing = 0;

        foreach (var bundle in bundles)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var bundleId = bundle.Identifier!;
            var measurementIds = await measurementsDb.GetCompactMeasurementIds(vaultId, bundleId);
            // A bundle with no cached rows gets an empty set, so all of its compact ids become
            // missing.
            var cached = cachedByBundle.GetValueOrDefault(bundleId) ?? [];

            // Drop rows for measurements removed from the bundle's compact JSON document.
            var orphanedIds = cached.Where(id => !measurementIds.Contains(id)).ToList();
            if (orphanedIds.Count > 0)
                await storageDb.DeleteSizeEntries(vaultId, orphanedIds);

            var missing = measurementIds.Where(id => !cached.Contains(id)).ToList();
            if (missing.Count > 0)
            {
                missingByBundle.Add((bundleId, missing));
                totalMissing += missing.Count;
            }
        }

        // When nothing is missing, full progress (1.0) is reported and no BundleAnalyzed events
        // are raised.
        if (totalMissing == 0)
        {
            AnalysisProgressChanged?.Invoke(this, 1);
            return;
        }

        var processed = 0;

        foreach (var (bundleId, missingIds) in missingByBundle)
        {
            var batch = new List<MeasurementSizeEntry>(UpsertBatchSize);

            foreach (var measurementId in missingIds)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var info = await measurementsDb.GetMeasurementStorageInfo(vaultId, measurementId, cancellationToken);
                // When info is null, no row is written, but the measurement still counts as
                // processed so progress can reach 1. It stays uncached and is tried again on the
                // next run.
                if (info != null)
                {
                    batch.Add(new MeasurementSizeEntry
                    {
                        MeasurementId = measurementId,
                        BundleId = bundleId,
                        DocumentBytes = info.DocumentBytes,
                        FileBytes = info.FileBytes,
                        FileCount = info.FileCount,
                        AnalyzedAt = DateTime.UtcNow
                    });
                }

                processed++;

                // For example, a bundle with 150 missing ids flushes at 64 and at 128, and the
                // remaining 22 are written after the loop.
                if (batch.Count >= UpsertBatchSize)
                {
                    await storageDb.UpsertSizeEntries(vaultId, batch);
                    batch.Clear();
                    // Progress is measured across all bundles: 64 processed out of 200 missing
                    // reports 0.32.
                    AnalysisProgressChanged?.Invoke(this, (double)processed / totalMissing);
                }
            }

            // Flushes the bundle's remainder, which can be empty, then reports progress and the
            // finished bundle.
            await storageDb.UpsertSizeEntries(vaultId, batch);
            AnalysisProgressChanged?.Invoke(this, (double)processed / totalMissing);
            BundleAnalyzed?.Invoke(this, bundleId);
        }
    }

    public async Task InvalidateBundle(string bundleId)
    {
        await _dbProvider!.WaitForInitialization();
        // With its rows gone, the next analysis treats every measurement in this bundle as
        // missing.
        await _dbProvider.StorageDb.DeleteSizeEntriesForBundle(VaultId, bundleId);
    }

    public async Task<OrphanScanResult> ScanOrphans(CancellationToken cancellationToken = default)
    {
        await _dbProvider!.WaitForInitialization();

        return await _dbProvider.MeasurementsDb
            .ScanOrphans(VaultId, cancellationToken);
    }

    public async Task<OrphanScanResult> CleanupOrphans(
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await _dbProvider!.WaitForInitialization();

        return await _dbProvider.MeasurementsDb
            .CleanupOrphans(VaultId, progress, cancellationToken);
    }

    public async Task<long> CompactDatabase()
    {
        await _dbProvider!.WaitForInitialization();

        var databasePath = Path.Combine(_dbProvider.VaultPath, "local-measurements.db");
        var sizeBefore = File.Exists(databasePath) ? new FileInfo(databasePath).Length : 0;

        await _dbProvider.MeasurementsDb.CompactDatabase();

        var sizeAfter = File.Exists(databasePath) ? new FileInfo(databasePath).Length : 0;
        // Clamped at zero, so a file that grew reports 0 rather than a negative saving; a file
        // missing before or after counts as 0 bytes.
        return Math.Max(0, sizeBefore - sizeAfter);
    }
}
