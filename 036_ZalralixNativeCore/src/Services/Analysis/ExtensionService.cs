/*
 * Computes analysis extension results for measurements and caches them. GetResults loads stored
 * results for one extension, source key and configuration hash from the database once, keeps only
 * those with the extension's current algorithm version, and holds them in memory. QueueComputation
 * adds work to a deduplicated FIFO queue and starts a single background worker. That worker
 * computes each item, upserts it, adds it to the cached dictionary and raises OnResultsComputed in
 * batches. ComputeNow computes one measurement without storing it. Reset and the registry's
 * activation event remove queued work, and a generation counter lets the worker discard a result
 * computed across a reset.
 */
using System.Collections.Concurrent;
using Zalralix.Analysis;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services.Analysis;
using Jalsavo.DataVault.Entities.Business.Extensions;
using Jalsavo.Vault.Database;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.NativeCore.Services.Analysis
{
    public class ExtensionService : IExtensionService
    {
        /// <summary>
        /// Number of stored results between OnResultsComputed raises; a backlog of 25 stored
        /// results fires after the 10th and 20th, and once more for the trailing 5 when the queue
        /// drains.
        /// </summary>
        private const int RefreshBatchSize = 10;

        private readonly IDbProvider _dbProvider;
        private readonly IExtensionRegistry _registry;

        public event Action? OnResultsComputed;

        // cached computed results per "extensionId::sourceKey::configurationHash",
        // keyed by measurement id
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ExtensionResult>> _resultsCache = new();
        /// <summary>
        /// Serializes database loads in GetResults so concurrent callers for a missing key load it
        /// only once; callers that hit the cache never wait on it.
        /// </summary>
        private readonly SemaphoreSlim _resultsLock = new(1, 1);

        /// <summary>
        /// FIFO of pending work; _queuedKeys holds the key of every queued item and also of the
        /// item the worker is computing, so an identical request is rejected until the worker's
        /// finally removes that key.
        /// </summary>
        private readonly LinkedList<QueuedComputation> _queue = new();
        private readonly HashSet<string> _queuedKeys = new();
        private readonly Lock _queueGate = new();
        /// <summary>
        /// Set by the caller of QueueComputation that starts a worker and cleared by that worker
        /// when it finds the queue empty, both under _queueGate.
        /// </summary>
        private bool _workerRunning;
        /// <summary>
        /// Incremented by Reset; the worker captures it when taking an item and compares it
        /// afterwards to tell whether a reset happened while it was computing.
        /// </summary>
        private int _resetGeneration;

        private sealed record QueuedComputation(
            IAnalysisExtension Extension,
            ExtensionGroup Group,
            ExtensionConfiguration Configuration,
            CompactMeasurement Measurement,
            string Key);

        public ExtensionService(IDbProvider dbProvider, IExtensionRegistry registry)
        {
            _dbProvider = dbProvider;
            _registry = registry;

            // Deactivating an extension removes its queued items through DropPending.
            _registry.OnActivationChanged += DropPending;
        }

        private IExtensionResultDbService Database => _dbProvider.ExtensionResultDb;

        /// <summary>
        /// Throws when the provider has no vault id; inside the worker this lands in the catch and
        /// is logged for that item.
        /// </summary>
        private string VaultId => _dbProvider.VaultId
                                  ?? throw new InvalidOperationException("Database not initialized");

        public int PendingCount
        {
            get
            {
                lock (_queueGate) return _queue.Count;
            }
        }

        /// <summary>
        /// A computation already in flight sees the changed generation, skips its write and leaves
        /// the new key set alone; the cache is cleared afterwards, so the next GetResults reloads
        /// from the database.
        /// </summary>
        public void Reset()
        {
            lock (_queueGate)
            {
                _queue.Clear();
                _queuedKeys.Clear();
                _resetGeneration++;
            }
            _resultsCache.Clear();
        }

        /// <summary>
        /// For extension id "a", source key "b" and hash "c" this gives "a::b::c".
        /// </summary>
        private static string CacheKey(IAnalysisExtension extension, ExtensionGroup group, ExtensionConfiguration configuration)
            => $"{extension.Info.Id}::{group.SourceKey}::{configuration.Hash}";

        // ---- query API -------------------------------------------------------

        public async Task<IReadOnlyDictionary<string, ExtensionResult>> GetResults(
            IAnalysisExtension extension, ExtensionGroup group, ExtensionConfiguration configuration)
        {
            var cacheKey = CacheKey(extension, group, configuration);
            // Lock-free fast path; the second check after taking the lock covers another caller
            // having filled the entry while this one waited.
            if (_resultsCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }
            await _resultsLock.WaitAsync();
            try
            {
                if (_resultsCache.TryGetValue(cacheKey, out cached))
                {
                    return cached;
                }
                // results computed with an older algorithm version are not proper results, treat them
                // as absent so they get recomputed by the lazy pass
                var results = new ConcurrentDictionary<string, ExtensionResult>(
                    (await Database.GetResults(VaultId, extension.Info.Id, group.SourceKey, configuration.Hash))
                    .Where(pair => pair.Value.AlgorithmVersion == extension.AlgorithmVersion));
                // The returned dictionary is the cached instance itself; ProcessQueue casts it
                // back to ConcurrentDictionary and adds new results to it in place.
                _resultsCache[cacheKey] = results;
                return results;
            }
            finally
            {
                _resultsLock.Release();
            }

        }

        /// <summary>
        /// enqueue a computation for later background computation. computes nothing if
        /// there is one already scheduled
        /// </summary>
        public void QueueComputation(
            IAnalysisExtension extension,
            ExtensionGroup group,
            ExtensionConfiguration configuration,
            CompactMeasurement measurement)
        {
            // Results are keyed by measurement identifier, so measurements without one are
            // ignored.
            if (string.IsNullOrEmpty(measurement.Identifier))
            {
                return;
            }
            // Measurement "m1" with cache key "a::b::c" gives "m1::a::b::c"; queuing the same
            // combination again is rejected by the Add below.
            var key = measurement.Identifier + "::" + CacheKey(extension, group, configuration);
            lock (_queueGate)
            {
                if (!_queuedKeys.Add(key))
                {
                    return;
                }
                _queue.AddLast(new QueuedComputation(extension, group, configuration, measurement, key));
                // A running worker will reach the new item; only the caller that flips the flag
                // starts a worker, and it does so outside the lock.
                if (_workerRunning)
                {
                    return;
                }
                _workerRunning = true;
            }
            _ = Task.Run(ProcessQueue);
        }

        /// <summary>
        /// compute one measurement synchronously and return the result dictionary.
        /// compute only, does not write it to the database. returns an empty dictionary on failure
        /// </summary>
        public async Task<IReadOnlyDictionary<string, object>?> ComputeNow(
            IAnalysisExtension extension,
            ExtensionGroup group,
            ExtensionConfiguration configuration,
            CompactMeasurement measurement,
            CancellationToken cancellationToken = default,
            ExtensionReference? reference = null)
        {
            string vaultId;
            try
            {
                vaultId = VaultId;

                // The measurement loads its files lazily through this callback, using the vault id
                // read at the start of the call.
                var input = new ExtensionInput(
                    group,
                    configuration,
                    new CompactExtensionMeasurement(
                        measurement,
                        async (fileId) => await _dbProvider.MeasurementsDb.LoadFile(vaultId, fileId)),
                    reference
                    );

                var computed = (Dictionary<string, object>)ExtensionMapping.FilterValues(
                    await extension.Compute(input, cancellationToken), group);
                return computed;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on to the caller, while every other failure, including
                // one from Compute or the cast, is logged and becomes an empty dictionary.
                throw;
            }
            catch (Exception error)
            {
                RLog.Error(error, "Analysis extension {ExtensionId} failed for measurement {MeasurementId}",
                    extension.Info.Id, measurement.Identifier ?? "?");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// drop pending work for one extension (and one bundle, or all bundles) so
        /// nothing queued gets written to the database that has just been turned off
        /// </summary>
        private void DropPending(string extensionId, string? bundleId)
        {
            if (extensionId == null) return;
            lock (_queueGate)
            {
                // The next node is read before the current one is unlinked so the walk can go on;
                // a null bundleId matches the extension's items in every bundle. Removing the key
                // as well lets the same work be queued again later.
                for (var node = _queue.First; node != null;)
                {
                    var next = node.Next;
                    var item = node.Value;
                    if (item.Extension.Info.Id == extensionId && (bundleId == null || item.Measurement.MeasurementBundleId == bundleId))
                    {
                        _queue.Remove(node);
                        _queuedKeys.Remove(item.Key);
                    }
                    node = next;
                }
            }
        }

        private async Task ProcessQueue()
        {
            var computedSinceLastEvent = 0;
            while (true)
            {
                QueuedComputation? item;
                int generation;
                lock (_queueGate)
                {
                    // Peeking and removing happen under the same lock, and the generation is
                    // captured together with the item.
                    item = _queue.First?.Value;
                    if (item == null)
                    {
                        // the emptiness check and the running flag are one atomic region, so
                        // there is at most one worker at a time
                        _workerRunning = false;
                        break;
                    }
                    _queue.RemoveFirst();
                    generation = _resetGeneration;
                }

                try
                {
                    string vaultId = VaultId;
                    var input = new ExtensionInput(
                        item.Group,
                        item.Configuration,
                        new CompactExtensionMeasurement(
                            item.Measurement,
                            async (fileId) => await _dbProvider.MeasurementsDb.LoadFile(vaultId, fileId)),
                        null
                        );
                    // No cancellation token is passed, so Reset cannot stop a running computation;
                    // the check below decides instead whether its result is kept.
                    var values = await item.Extension.Compute(input, CancellationToken.None);
                    var result = new ExtensionResult
                    {
                        MeasurementId = item.Measurement.Identifier!,
                        ExtensionId = item.Extension.Info.Id,
                        SourceKey = item.Group.SourceKey,
                        ConfigurationHash = item.Configuration.Hash,
                        AlgorithmVersion = item.Extension.AlgorithmVersion,
                        Values = (Dictionary<string, object>)ExtensionMapping.FilterValues(values, item.Group)
                    };
                    // If Reset ran during Compute, the generation differs and the result is
                    // dropped; continue still runs the finally block.
                    lock (_queueGate)
                    {
                        // a reset happened or the item has been dropped meanwhile
                        if (generation != _resetGeneration || !_queuedKeys.Contains(item.Key))
                        {
                            continue;
                        }
                    }
                    await Database.UpsertResult(vaultId, result);

                    // Makes sure the cache entry exists, loading it from the database when absent,
                    // then adds the new result so readers see it without another load.
                    var cache = (ConcurrentDictionary<string, ExtensionResult>)await GetResults(item.Extension, item.Group, item.Configuration);
                    cache[result.MeasurementId] = result;

                    // notify listeners in batches while a long backlog is computed instead
                    // of for every single result
                    if (++computedSinceLastEvent >= RefreshBatchSize)
                    {
                        computedSinceLastEvent = 0;
                        OnResultsComputed?.Invoke();
                    }
                }
                catch (Exception error)
                {
                    RLog.Error(error, "Analysis extension {ExtensionId} failed for measurement {MeasurementId}, group {SourceKey}",
                        item.Extension.Info.Id, item.Measurement.Identifier ?? "?", item.Group.SourceKey);
                }
                finally
                {
                    lock (_queueGate)
                    {
                        // After a reset the same key may already have been queued again under the
                        // new generation, so only a key from the current generation is removed,
                        // otherwise a duplicate could be queued.
                        if (generation == _resetGeneration)
                        {
                            _queuedKeys.Remove(item.Key);
                        }
                    }
                }
            }
            // refresh for a trailing partial batch
            if (computedSinceLastEvent > 0)
            {
                // The counter only counts stored results, so a drain in which every item failed or
                // was discarded raises nothing.
                OnResultsComputed?.Invoke();
            }
        }
    }
}
