/*
 * Prediction stub: reads return null or empty collections, updates, export and queued
 * classifications do nothing, and deletion reports false. ImportModel is the only member that
 * fails, throwing NotSupportedException, so an import attempt shows up as an exception rather than
 * a silent no-op.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

public class NoOpPredictionService : IPredictionService
{
    /// <summary>
    /// Both events discard their handlers, so neither model changes nor computed results ever reach
    /// subscribers.
    /// </summary>
    public event Action? OnPredictionModelsChanged
    {
        add { }
        remove { }
    }

    public event Action? OnPredictionResultsComputed
    {
        add { }
        remove { }
    }

    public Task<IEnumerable<PredictionModel>> GetAllModels()
        => Task.FromResult(Array.Empty<PredictionModel>().AsEnumerable());

    public Task<PredictionModel?> GetModel(string modelId)
        => Task.FromResult<PredictionModel?>(null);

    /// <summary>
    /// The exception is thrown at the call itself, not in a faulted task, because the
    /// expression-bodied method isn't async.
    /// </summary>
    public Task<PredictionModel> ImportModel(
        string filePath,
        string name,
        string imageSourceId,
        List<PredictionModelSourceRecipe>? sourceRecipes = null)
        => throw new NotSupportedException("Prediction models are not supported in this host.");

    public Task UpdateModel(PredictionModel model) => Task.CompletedTask;
    public Task ReplaceSourceRecipes(string modelId, List<PredictionModelSourceRecipe> sourceRecipes) => Task.CompletedTask;
    public Task<bool> DeleteModel(string modelId) => Task.FromResult(false);
    /// <summary>
    /// Nothing is written to targetPath, yet the completed task reports success.
    /// </summary>
    public Task ExportModel(string modelId, string targetPath) => Task.CompletedTask;
    public Task<List<StoredPredictionModel>> GetStoredModelsForBundle(string bundleId)
        => Task.FromResult(new List<StoredPredictionModel>());
    public Task UpdateStoredModelsForBundle(string bundleId, List<StoredPredictionModel> storedModels)
        => Task.CompletedTask;
    public Task<List<PredictionModel>> GetActiveModelsForBundle(MeasurementBundle bundle)
        => Task.FromResult(new List<PredictionModel>());
    /// <summary>
    /// A new empty dictionary is built on each call.
    /// </summary>
    public Task<IReadOnlyDictionary<string, PredictionResult>> GetResultsForModel(string modelId)
        => Task.FromResult<IReadOnlyDictionary<string, PredictionResult>>(
            new Dictionary<string, PredictionResult>());

    /// <summary>
    /// Both queue methods drop the request, so no classification runs.
    /// </summary>
    public void QueueClassification(PredictionModel model, string fileId, string imageKey) { }
    public void QueueRenderedClassification(PredictionModel model, CompactMeasurement measurement, string imageKey) { }
}
