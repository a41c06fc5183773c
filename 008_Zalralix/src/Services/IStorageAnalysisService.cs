/*
 * Reports vault storage use as an overview, per bundle and per measurement. StartAnalysis and
 * CancelAnalysis control an analysis whose progress arrives through three events. The service can
 * also invalidate one bundle, scan for orphans, clean them up, and compact the database, which
 * returns a long.
 */
using Jalsavo.DataVault.Entities.Business.Storage;

namespace Zalralix.Services;

public interface IStorageAnalysisService
{
    Task<VaultStorageOverview> GetOverview();
    Task<IReadOnlyList<BundleSizeSummary>> GetBundleSummaries();
    Task<IReadOnlyList<MeasurementSizeEntry>> GetMeasurementSizes(string bundleId);
    bool IsAnalysisRunning { get; }
    event EventHandler<string>? BundleAnalyzed;
    event EventHandler<double>? AnalysisProgressChanged;
    event EventHandler? AnalysisCompleted;
    Task StartAnalysis(bool forceRefresh = false);
    void CancelAnalysis();
    Task InvalidateBundle(string bundleId);
    Task<OrphanScanResult> ScanOrphans(CancellationToken cancellationToken = default);
    Task<OrphanScanResult> CleanupOrphans(IProgress<double>? progress = null, CancellationToken cancellationToken = default);
    Task<long> CompactDatabase();
}
