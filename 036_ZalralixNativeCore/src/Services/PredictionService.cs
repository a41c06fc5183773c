/*
 * Caches prediction models, per-image results and compiled source recipes in concurrent
 * dictionaries in front of the vault's prediction database. It also keeps stored model files under
 * the vault's Models folder. Classification requests go through Enqueue, which drops duplicates
 * keyed "modelId::imageKey" and starts at most one ProcessQueue loop. That loop loads or renders a
 * PNG, runs inferenceService.Predict, upserts the result and writes it into the same dictionary
 * GetResultsForModel hands out. Reset and ReplaceSourceRecipes change queue state under
 * _queueGate, and the generation counter lets an item dequeued before a reset discard its result.
 */
using System.Collections.Concurrent;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Vault.Database;

namespace Zalralix.NativeCore.Services;

// Manages the vault's stored prediction models (<VaultPath>/Models/<id>.zip) and
// the asynchronous classification of measurement images with them. Classifications
// run one image at a time on a background task and OnPredictionResultsComputed is
// raised as results land.
public class PredictionService(IDbProvider dbProvider, ModelInferenceService inferenceService, ImageRecipePreprocessor recipePreprocessor) : IPredictionService
{
    /// <summary>
    /// Filled by GetModel, ImportModel and UpdateModel, and emptied only by Reset or DeleteModel.
    /// </summary>
    private readonly ConcurrentDictionary<string, PredictionModel> _modelCache = new();
    /// <summary>
    /// The outer key is the model id and the inner key is the image key. ProcessQueue casts the
    /// inner dictionary back from IReadOnlyDictionary and writes into it, so callers holding it see
    /// new results without reloading.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, PredictionResult>> _resultsCache = new();
    /// <summary>
    /// Cleared per model whenever SourceRecipes can change, so the next rendering recompiles them.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, ImageRecipePreprocessor.CompiledRecipe>> _recipeCache = new();
    /// <summary>
    /// Serializes the database load in GetResultsForModel so two concurrent misses cannot install
    /// two dictionaries for one model.
    /// </summary>
    private readonly SemaphoreSlim _resultsLock = new(1, 1);

    /// <summary>
    /// _queue, _queuedKeys, _workerRunning and _resetGeneration are read and written only inside
    /// lock (_queueGate).
    /// </summary>
    private readonly Queue<QueuedClassification> _queue = new();
    /// <summary>
    /// Mirrors the items in _queue as "modelId::imageKey" strings and is used only for duplicate
    /// checks.
    /// </summary>
    private readonly HashSet<string> _queuedKeys = [];
    private readonly System.Threading.Lock _queueGate = new();
    /// <summary>
    /// True from the Enqueue that starts ProcessQueue until that loop finds the queue empty.
    /// </summary>
    private bool _workerRunning;
    /// <summary>
    /// The worker copies this value at dequeue time and compares it again before writing a result.
    /// </summary>
    private int _resetGeneration;

    /// <summary>
    /// Shared empty map for models without recipes; it is never put into _recipeCache.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ImageRecipePreprocessor.CompiledRecipe> NoRecipes =
        new Dictionary<string, ImageRecipePreprocessor.CompiledRecipe>();

    // Number of computed results between notifications.
    private const int RefreshBatchSize = 10;

    public event Action? OnPredictionModelsChanged;
    public event Action? OnPredictionResultsComputed;

    // A new vault is opening: drop all queued work and cached models/results.
    // Classifications still in flight see the generation change and skip their writes.
    public void Reset()
    {
        // The clear and the increment happen in one critical section, so any item dequeued earlier
        // carries the old generation.
        lock (_queueGate)
        {
            _queue.Clear();
            _queuedKeys.Clear();
            _resetGeneration++;
        }
        _modelCache.Clear();
        _resultsCache.Clear();
        _recipeCache.Clear();
    }

    private IPredictionDbService Database => dbProvider.PredictionDb;
    /// <summary>
    /// Every member that reaches the database reads this, so those calls throw before a vault is
    /// opened.
    /// </summary>
    private string VaultId => dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");
    private string ModelsPath => Path.Combine(dbProvider.VaultPath, "Models");

    // Path of a stored model's file.
    public static string GetModelPath(string vaultPath, string modelId) =>
        Path.Combine(vaultPath, "Models", modelId + ".zip");

    /// <summary>
    /// Resolves against the current vault path, e.g. id "42" gives &lt;VaultPath&gt;/Models/42.zip.
    /// </summary>
    private string GetModelPath(string modelId) => GetModelPath(dbProvider.VaultPath, modelId);

    public async Task<IEnumerable<PredictionModel>> GetAllModels()
    {
        return await Database.GetModels(VaultId);
    }

    public async Task<PredictionModel?> GetModel(string modelId)
    {
        // A null lookup is not cached, so an unknown id queries the database on every call.
        if (_modelCache.TryGetValue(modelId, out var cached))
        {
            return cached;
        }
        var model = await Database.GetModel(VaultId, modelId);
        if (model != null)
        {
            _modelCache[modelId] = model;
        }
        return model;
    }

    public async Task<PredictionModel> ImportModel(
        string filePath, string name, string imageSourceId, List<PredictionModelSourceRecipe>? sourceRecipes = null)
    {
        // Runs on the thread pool; if reading the model throws, no record is added and no file is
        // copied.
        var info = await Task.Run(() => inferenceService.ReadModelInfo(filePath));

        // A blank name falls back to the file name, e.g. "C:\in\leaf.zip" becomes "leaf";
        // otherwise the name is trimmed.
        var model = new PredictionModel
        {
            Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(filePath) : name.Trim(),
            FileName = Path.GetFileName(filePath),
            ImageSourceId = imageSourceId,
            Labels = info.Labels.ToList(),
            HasNumericLabels = info.HasNumericLabels,
            ImportedAt = DateTime.UtcNow,
            SourceRecipes = sourceRecipes ?? []
        };

        // The record is added first because its generated Identifier names the copied file.
        var stored = await Database.AddModel(VaultId, model);

        Directory.CreateDirectory(ModelsPath);
        File.Copy(filePath, GetModelPath(stored.Identifier!), overwrite: true);

        _modelCache[stored.Identifier!] = stored;
        OnPredictionModelsChanged?.Invoke();
        return stored;
    }

    public async Task UpdateModel(PredictionModel model)
    {
        // A model without an Identifier is ignored without error.
        if (string.IsNullOrEmpty(model.Identifier))
            return;
        await Database.UpdateModel(VaultId, model);
        _modelCache[model.Identifier] = model;
        // Source recipe settings change how classifications are rendered.
        _recipeCache.TryRemove(model.Identifier, out _);
        OnPredictionModelsChanged?.Invoke();
    }

    public async Task ExportModel(string modelId, string targetPath)
    {
        var modelPath = GetModelPath(modelId);
        // The file check comes before the database lookup, so a missing file fails even when a
        // record exists.
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("The stored model file is missing.", modelPath);

        var model = await GetModel(modelId);
        await Task.Run(() =>
        {
            File.Copy(modelPath, targetPath, overwrite: true);
            // Without a record the export is a plain copy with no metadata.
            if (model == null)
                return;
            try
            {
                // Metadata is written to the exported copy only; the stored model file is left
                // unchanged.
                PredictionModelPackage.Write(targetPath, new PredictionModelPackage.Metadata
                {
                    Name = model.Name,
                    ImageSourceId = model.ImageSourceId,
                    SourceRecipes = model.SourceRecipes
                });

                // Verify the exported file can still be read as a model.
                inferenceService.ReadModelInfo(targetPath);
            }
            catch
            {
                // A partly written export is removed, then the original exception reaches the
                // caller.
                File.Delete(targetPath);
                throw;
            }
        });
    }

    // Apply the user's recipe resolutions. Changing them invalidates every
    // stored result for the model, so those results are dropped.
    public async Task ReplaceSourceRecipes(string modelId, List<PredictionModelSourceRecipe> sourceRecipes)
    {
        var model = await GetModel(modelId);
        if (model == null)
            return;

        // This mutates the cached instance that other holders of the model also see.
        model.SourceRecipes = sourceRecipes;
        await Database.UpdateModel(VaultId, model);
        _modelCache[modelId] = model;
        _recipeCache.TryRemove(modelId, out _);

        await Database.DeleteResultsForModel(VaultId, modelId);
        _resultsCache.TryRemove(modelId, out _);
        lock (_queueGate)
        {
            // Only the duplicate keys are removed, so the same pairs can be queued again at once;
            // items already in _queue stay and still run.
            _queuedKeys.RemoveWhere(key => key.StartsWith(modelId + "::", StringComparison.Ordinal));
        }
        OnPredictionModelsChanged?.Invoke();
    }

    public async Task<bool> DeleteModel(string modelId)
    {
        // Cache entries are dropped and inferenceService.Invalidate is called before any database
        // work.
        _modelCache.TryRemove(modelId, out _);
        _resultsCache.TryRemove(modelId, out _);
        _recipeCache.TryRemove(modelId, out _);
        inferenceService.Invalidate(modelId);

        await dbProvider.TrainingDb.DeleteRecordsForModel(VaultId, modelId);

        // Remove the model from every bundle, clearing dangling references.
        var bundles = await dbProvider.MeasurementsDb.GetMeasurementBundles(VaultId);
        // Only bundles that reference the model are written back.
        foreach (var bundle in bundles.Where(b => b.PredictionModels.Any(m => m.PredictionModelId == modelId)))
        {
            bundle.PredictionModels.RemoveAll(m => m.PredictionModelId == modelId);
            await dbProvider.MeasurementsDb.UpdateMeasurementBundle(VaultId, bundle);
        }

        // The return value reflects only the model record; the file is deleted either way.
        var deleted = await Database.DeleteModel(VaultId, modelId);
        var modelPath = GetModelPath(modelId);
        if (File.Exists(modelPath))
            File.Delete(modelPath);

        OnPredictionModelsChanged?.Invoke();
        return deleted;
    }

    // Bundle <-> model associations.
    public async Task<List<StoredPredictionModel>> GetStoredModelsForBundle(string bundleId)
    {
        var bundle = await dbProvider.MeasurementsDb.GetMeasurementBundle(VaultId, bundleId);
        // Entries are copied into new objects, and a missing bundle yields an empty list.
        return bundle?.PredictionModels.Select(m => new StoredPredictionModel
        {
            PredictionModelId = m.PredictionModelId,
            IsActive = m.IsActive
        }).ToList() ?? [];
    }

    public async Task UpdateStoredModelsForBundle(string bundleId, List<StoredPredictionModel> storedModels)
    {
        var bundle = await dbProvider.MeasurementsDb.GetMeasurementBundle(VaultId, bundleId);
        if (bundle == null)
            return;
        // The stored list is replaced wholesale with copies of the caller's entries.
        bundle.PredictionModels = storedModels.Select(m => new StoredPredictionModel
        {
            PredictionModelId = m.PredictionModelId,
            IsActive = m.IsActive
        }).ToList();
        await dbProvider.MeasurementsDb.UpdateMeasurementBundle(VaultId, bundle);
        OnPredictionModelsChanged?.Invoke();
    }

    public async Task<List<PredictionModel>> GetActiveModelsForBundle(MeasurementBundle bundle)
    {
        var models = new List<PredictionModel>();
        // Inactive entries and ids with no stored model are skipped, and bundle order is kept.
        foreach (var stored in bundle.PredictionModels.Where(stored => stored.IsActive))
        {
            var model = await GetModel(stored.PredictionModelId);
            if (model != null)
                models.Add(model);
        }

        return models;
    }

    public async Task<IReadOnlyDictionary<string, PredictionResult>> GetResultsForModel(string modelId)
    {
        // Fast path without the semaphore; the second lookup at 246 covers a load that finished
        // while this call waited.
        if (_resultsCache.TryGetValue(modelId, out var cached))
        {
            return cached;
        }

        await _resultsLock.WaitAsync();
        try
        {
            if (_resultsCache.TryGetValue(modelId, out cached))
            {
                return cached;
            }
            // The ConcurrentDictionary constructor throws if the database returns two results with
            // the same ImageKey.
            var results = new ConcurrentDictionary<string, PredictionResult>(
                (await Database.GetResultsForModel(VaultId, modelId)).Select(result => new KeyValuePair<string, PredictionResult>(result.ImageKey, result)));
            _resultsCache[modelId] = results;
            return results;
        }
        finally
        {
            _resultsLock.Release();
        }
    }

    // Queue a stored image for classification. Non-blocking: the background worker
    // picks the item up and raises OnPredictionResultsComputed when its result
    // lands. Duplicates (same model + image already queued) are ignored.
    public void QueueClassification(PredictionModel model, string fileId, string imageKey)
    {
        // Only FileId is set, so the worker loads the stored bytes instead of rendering.
        Enqueue(new QueuedClassification(model, imageKey, FileId: fileId));
    }

    // Queue a rendered measurement for classification: the PNG is produced on
    // the worker from the model's source recipes.
    public void QueueRenderedClassification(PredictionModel model, CompactMeasurement measurement, string imageKey)
    {
        Enqueue(new QueuedClassification(model, imageKey, RenderedMeasurement: measurement));
    }

    private IReadOnlyDictionary<string, ImageRecipePreprocessor.CompiledRecipe> GetCompiledRecipes(PredictionModel model)
    {
        if (model.SourceRecipes.Count == 0 || model.Identifier == null)
        {
            return NoRecipes;
        }
        // GetOrAdd may run the compile more than once under contention, but only one compiled map
        // is stored.
        return _recipeCache.GetOrAdd(model.Identifier, _ => recipePreprocessor.CompileModelRecipes(model));
    }

    private void Enqueue(QueuedClassification item)
    {
        // The duplicate key needs the Identifier, so items without one are dropped.
        if (item.Model.Identifier == null)
        {
            return;
        }
        lock (_queueGate)
        {
            // For model "m1" and image "a.png" the key is "m1::a.png"; a second request while it
            // waits returns here. Once dequeued the key is removed, so the pair can be queued
            // again while it is being predicted.
            if (!_queuedKeys.Add(item.Model.Identifier + "::" + item.ImageKey))
            {
                return; // Already queued.
            }
            _queue.Enqueue(item);
            if (_workerRunning)
            {
                return;
            }
            // The flag is set under the lock and the worker clears it under the same lock only
            // when the queue is empty, so every item is picked up by a running or a newly started
            // loop.
            _workerRunning = true;
        }
        // The task is not awaited; failures of individual items are caught and logged inside the
        // loop.
        _ = Task.Run(ProcessQueue);
    }

    private async Task ProcessQueue()
    {
        var computedSinceLastEvent = 0;
        while (true)
        {
            QueuedClassification item;
            int generation;
            lock (_queueGate)
            {
                if (!_queue.TryDequeue(out var dequeued))
                {
                    _workerRunning = false;
                    break;
                }
                item = dequeued;
                _queuedKeys.Remove(item.Model.Identifier + "::" + item.ImageKey);
                generation = _resetGeneration;
            }

            try
            {
                var modelId = item.Model.Identifier!;
                // VaultId is read once per item, so a closed vault fails this item into the catch
                // block below.
                var vaultId = VaultId;

                byte[]? pngBytes;
                if (item.RenderedMeasurement != null)
                {
                    // Rendering receives the model's compiled recipes and a callback for loading
                    // any further files from the same vault.
                    pngBytes = await recipePreprocessor.RenderPng(
                        item.RenderedMeasurement,
                        item.Model.ImageSourceId,
                        GetCompiledRecipes(item.Model),
                        fileId => dbProvider.MeasurementsDb.LoadFile(vaultId, fileId));
                }
                else
                {
                    pngBytes = await dbProvider.MeasurementsDb.LoadFile(vaultId, item.FileId!);
                }
                // No input means no result is stored and nothing is counted toward the next
                // notification.
                if (pngBytes == null || pngBytes.Length == 0)
                {
                    RLog.Warning("No classification input for model {ModelName}, image {ImageKey}", item.Model.Name, item.ImageKey);
                    continue;
                }

                // Predict runs synchronously on the worker, so items are classified strictly one
                // after another.
                var result = inferenceService.Predict(modelId, GetModelPath(modelId), pngBytes, item.ImageKey);

                // Skip writes if the vault was reset meanwhile.
                lock (_queueGate)
                {
                    // A reset since dequeue discards the result: continue skips both the database
                    // write and the cache update.
                    if (generation != _resetGeneration)
                    {
                        continue;
                    }
                }

                await Database.UpsertResult(vaultId, result);

                // A cache miss loads from the database, which already holds the row just upserted.
                var cache = (ConcurrentDictionary<string, PredictionResult>)await GetResultsForModel(modelId);
                cache[item.ImageKey] = result;

                // With 23 results the event fires after the 10th and 20th, and once more after the
                // loop for the last 3.
                computedSinceLastEvent++;
                // Notify every RefreshBatchSize results; the remainder is
                // reported once the queue drains.
                if (computedSinceLastEvent >= RefreshBatchSize)
                {
                    computedSinceLastEvent = 0;
                    OnPredictionResultsComputed?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // A failed item is logged and not retried, and the loop moves on to the next one.
                RLog.Error(ex, "Prediction failed for model {ModelId} ({ModelName}), image {ImageKey}",
                    item.Model.Identifier ?? "?", item.Model.Name, item.ImageKey);
            }
        }

        // Report any results not yet notified.
        if (computedSinceLastEvent > 0)
            OnPredictionResultsComputed?.Invoke();
    }

    /// <summary>
    /// The two public queue methods each set exactly one of FileId or RenderedMeasurement, and
    /// ProcessQueue branches on which one is set.
    /// </summary>
    private sealed record QueuedClassification(PredictionModel Model, string ImageKey,
        string? FileId = null, CompactMeasurement? RenderedMeasurement = null);
}
