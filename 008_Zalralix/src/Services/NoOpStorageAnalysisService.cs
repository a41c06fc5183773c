/*
 * Stands in for storage analysis by answering every query with an empty result: a blank vault
 * path, empty bundle and measurement size lists, a fresh orphan result and zero from compaction.
 * Start, cancel and invalidate finish at once, and event subscriptions are dropped, so callers
 * waiting on progress or completion get no callback.
 */
using Jalsavo.DataVault.Entities.Business.Storage;

namespace Zalralix.Services;

/// <summary>
/// Fallback no-op implementation used when no runtime analysis service is registered.
/// </summary>
public class NoOpStorageAnalysisService : IStorageAnalysisService
{
    public Task<VaultStorageOverview> GetOverview()
    {
        return Task.FromResult(new VaultStorageOverview
        {
            VaultPath = string.Empty,
        });
    }

    public Task<IReadOnlyList<BundleSizeSummary>> GetBundleSummaries()
    {
        return Task.FromResult<IReadOnlyList<BundleSizeSummary>>(Array.Empty<BundleSizeSummary>());
    }

    public Task<IReadOnlyList<MeasurementSizeEntry>> GetMeasurementSizes(string bundleId)
    {
        return Task.FromResult<IReadOnlyList<MeasurementSizeEntry>>(Array.Empty<MeasurementSizeEntry>());
    }

    public bool IsAnalysisRunning => false;

    /// <summary>
    /// Empty accessors store no handler, so subscribing is allowed but the event can never be
    /// raised; the two events below behave the same way.
    /// </summary>
    public event EventHandler<string>? BundleAnalyzed
    {
        add { }
        remove { }
    }

    public event EventHandler<double>? AnalysisProgressChanged
    {
        add { }
        remove { }
    }

    public event EventHandler? AnalysisCompleted
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Completes at once whatever forceRefresh is; since AnalysisCompleted never fires, callers
    /// must not wait for it.
    /// </summary>
    public Task StartAnalysis(bool forceRefresh = false)
    {
        return Task.CompletedTask;
    }

    public void CancelAnalysis()
    {
    }

    public Task InvalidateBundle(string bundleId)
    {
        return Task.CompletedTask;
    }

    public Task<OrphanScanResult> ScanOrphans(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new OrphanScanResult());
    }

    public Task<OrphanScanResult> CleanupOrphans(IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new OrphanScanResult());
    }

    public Task<long> CompactDatabase()
    {
        return Task.FromResult(0L);
    }
}
