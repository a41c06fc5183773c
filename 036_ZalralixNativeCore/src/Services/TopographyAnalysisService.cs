/*
 * Computes surface-texture parameters for measurements in the background and caches them per
 * source metric. Callers queue a measurement and metric id, and a single worker task drains a
 * deduplicated queue. For each item it resolves the heightmap plot, levels a copy of the heights
 * and computes the parameters, then upserts the result to the database and into the in-memory
 * cache. Cached results load lazily per source metric, keeping only rows that match the current
 * algorithm version. Reset clears the queue and cache and bumps a generation counter so the worker
 * drops work that was dequeued before the reset. A change event fires once per batch of results
 * and once more when the queue empties.
 */
using System.Collections.Concurrent;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Topography;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SolneLia.Business;
using Jalsavo.Vault.Database;
using Zalralix.Services;
using Zalralix.Services.Gloss;

namespace Zalralix.NativeCore.Services;

public class TopographyAnalysisService(IDbProvider dbProvider) : ITopographyAnalysisService
{
    public event Action? OnTopographyResultsComputed;
    public void Reset()
    {
        lock (_queueGate)
        {
            _queue.Clear();
            _queuedKeys.Clear();
            // The generation bump happens under the same gate the worker uses when dequeuing, so
            // every item carries the generation that was current when it was taken.
            _resetGeneration++;
        }
        _resultsCache.Clear();
    }

    /// <summary>
    /// Stored rows with any other version are filtered out when loading, so they act as missing
    /// results.
    /// </summary>
    public const int AlgorithmVersion = 1;

    // Raise OnTopographyResultsComputed at most once per this many results while the queue drains.
    private const int RefreshBatchSize = 10;

    private IDbProvider _dbProvider = dbProvider;

    private ITopographyDbService Database => _dbProvider.TopographyDb;
    private string VaultId => _dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");

    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, TopographyResult>> _resultsCache = new();
    private readonly SemaphoreSlim _resultsLock = new(1, 1);

    private readonly Queue<QueuedAnalysis> _queue = new();
    private readonly HashSet<string> _queuedKeys = [];
    private readonly Lock _queueGate = new();
    private bool _workerRunning;

    // Bumped by Reset; a worker holding a stale generation drops its result instead of
    // writing it back under a dataset that has already been torn down.
    private int _resetGeneration;

    /// <summary>
    /// Double-checked lookup: the lock-free fast path serves cached metrics, and the recheck under
    /// the semaphore stops two callers from both loading the same metric.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, TopographyResult>> GetResultsForSource(string sourceMetricId)
    {
        if (_resultsCache.TryGetValue(sourceMetricId, out var cached))
        {
            return cached;
        }

        // A SemaphoreSlim is used rather than a lock because the database call inside is awaited.
        await _resultsLock.WaitAsync();
        try
        {
            if (_resultsCache.TryGetValue(sourceMetricId, out cached))
            {
                return cached;
            }

            var rows = await Database.GetResultsForSource(VaultId, sourceMetricId);
            var map = new ConcurrentDictionary<string, TopographyResult>(
                rows.Where(pair => pair.Value.AlgorithmVersion == AlgorithmVersion));
            _resultsCache[sourceMetricId] = map;
            return map;
        }
        finally
        {
            _resultsLock.Release();
        }
    }

    public void QueueComputation(CompactMeasurement measurement, string sourceMetricId)
    {
        // An empty identifier is skipped because both the dedup key and the result's MeasurementId
        // depend on it.
        if (string.IsNullOrEmpty(measurement.Identifier))
        {
            return;
        }

        lock (_queueGate)
        {
            var key = measurement.Identifier + "::" + sourceMetricId;
            // A pair still waiting in the queue is ignored. Its key is removed at dequeue, so the
            // same pair can be queued again while it is being computed.
            if (!_queuedKeys.Add(key))
            {
                return;
            }

            _queue.Enqueue(new QueuedAnalysis(measurement, sourceMetricId));
            if (_workerRunning)
            {
                return;
            }

            // The flag is set here and cleared by the worker under the same gate, so an enqueued
            // item is always seen either by the running worker or by a new one.
            _workerRunning = true;
        }

        _ = Task.Run(ProcessQueue);
    }

    private async Task ProcessQueue()
    {
        var computedSinceLastEvent = 0;

        while (true)
        {
            QueuedAnalysis item;
            int generation;
            lock (_queueGate)
            {
                if (!_queue.TryDequeue(out var next))
                {
                    _workerRunning = false;
                    break;
                }
                item = next;
                _queuedKeys.Remove(item.Measurement.Identifier + "::" + item.SourceMetricId);
                generation = _resetGeneration;
            }

            try
            {
                // Read once per item. If the database is not initialized this throws, and the
                // catch below logs it.
                var vaultId = VaultId;
                var (found, plot) = await GlossCompactMeasurementParser.TryResolvePlot3D(
                    item.Measurement,
                    item.SourceMetricId,
                    fileId => _dbProvider.MeasurementsDb.LoadFile(vaultId, fileId));

                var result = new TopographyResult
                {
                    MeasurementId = item.Measurement.Identifier!,
                    SourceMetricId = item.SourceMetricId,
                    AlgorithmVersion = AlgorithmVersion
                };
                if (!found || plot == null)
                {
                    // A failed resolution is still persisted, with Error set and no Values.
                    result.Error = "Heightmap plot could not be resolved";
                }
                else
                {
                    result.Values = ComputeParameters(plot);
                }

                lock (_queueGate)
                {
                    if (generation != _resetGeneration)
                    {
                        // This continue leaves the lock and skips both the database write and the
                        // cache update.
                        continue;
                    }
                }

                await Database.UpsertResult(vaultId, result);

                // The cast holds because the cache only ever stores ConcurrentDictionary instances
                // created in GetResultsForSource.
                var map = (ConcurrentDictionary<string, TopographyResult>)await GetResultsForSource(item.SourceMetricId);
                map[result.MeasurementId] = result;

                // For example, 25 results raise the event after the 10th and 20th, and once more
                // after the loop for the remaining 5.
                if (++computedSinceLastEvent >= RefreshBatchSize)
                {
                    computedSinceLastEvent = 0;
                    OnTopographyResultsComputed?.Invoke();
                }
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Topography analysis failed for measurement {MeasurementId}, metric {MetricId}",
                    item.Measurement.Identifier ?? "?", item.SourceMetricId);
            }
        }

        if (computedSinceLastEvent > 0)
        {
            OnTopographyResultsComputed?.Invoke();
        }
    }

    public static Dictionary<string, double> ComputeParameters(GlossPlot3DData plot)
    {
        var width = plot.Columns;
        var height = plot.Rows;
        // At least a 2x2 grid is required, along with enough height samples to fill it. Otherwise
        // an empty dictionary is returned.
        if (width < 2 || height < 2 || plot.HeightData.Length < width * height)
        {
            return new Dictionary<string, double>();
        }

        var copy = new double[width * height];
        // Only the first width*height samples are copied, and leveling runs on this copy rather
        // than on plot.HeightData.
        Array.Copy(plot.HeightData, copy, copy.Length);
        SurfaceCalculations.LevelSurface(copy, width, height);

        var pixelSizeX = plot.PixelSizeX * 1000.0;
        var pixelSizeY = plot.PixelSizeY * 1000.0;

        return new Dictionary<string, double>
        {
            ["sa"] = SurfaceCalculations.SaArithmeticalMeanHeight(copy),
            ["sq"] = SurfaceCalculations.SqRootMeanSquareHeight(copy),
            ["ssk"] = SurfaceCalculations.SskSkewness(copy),
            ["sku"] = SurfaceCalculations.SkuKurtosis(copy),
            ["sp"] = SurfaceCalculations.SpMaximumPeakHeight(copy),
            ["sv"] = SurfaceCalculations.SvMaximumValleyDepth(copy),
            ["sz"] = SurfaceCalculations.SzMaximumHeight(copy),
            ["sdq"] = SurfaceCalculations.SdqRootMeanSquareGradient(copy, width, height, pixelSizeX, pixelSizeY),
            ["sdr"] = SurfaceCalculations.SdrDevelopedInterfacialAreaRatio(copy, width, height, pixelSizeX, pixelSizeY) * 100.0
        };
    }

    private sealed record QueuedAnalysis(CompactMeasurement Measurement, string SourceMetricId);
}
