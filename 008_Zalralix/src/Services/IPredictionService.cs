using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

public interface IPredictionService
{
    event Action? OnPredictionModelsChanged;
    event Action? OnPredictionResultsComputed;

    Task<IEnumerable<PredictionModel>> GetAllModels();
    Task<PredictionModel?> GetModel(string modelId);
    Task<PredictionModel> ImportModel(
        string filePath,
        string name,
        string imageSourceId,
        List<PredictionModelSourceRecipe>? sourceRecipes = null);
    Task UpdateModel(PredictionModel model);
    Task ReplaceSourceRecipes(string modelId, List<PredictionModelSourceRecipe> sourceRecipes);
    Task<bool> DeleteModel(string modelId);
    Task ExportModel(string modelId, string targetPath);

    Task<List<StoredPredictionModel>> GetStoredModelsForBundle(string bundleId);
    Task UpdateStoredModelsForBundle(string bundleId, List<StoredPredictionModel> storedModels);

    /// <summary>
    /// Returns the fully-resolved PredictionModel for every stored model on the bundle
    /// that is Enabled and not Expired. Used by the classification engine.
    /// </summary>
    Task<List<PredictionModel>> GetActiveModelsForBundle(MeasurementBundle bundle);

    /// <summary>
    /// Returns the computed prediction results for the given model, keyed by file ID.
    /// </summary>
    Task<IReadOnlyDictionary<string, PredictionResult>> GetResultsForModel(string modelId);

    /// <summary>
    /// Only queues the job; results are later read through GetResultsForModel, and
    /// OnPredictionResultsComputed is the event offered for that.
    /// </summary>
    void QueueClassification(PredictionModel model, string fileId, string imageKey);

    /// <summary>
    /// Queue a classification job for an image of a measurement, rendered
    /// for the model before it is classified.
    /// </summary>
    void QueueRenderedClassification(
        PredictionModel model,
        CompactMeasurement measurement,
        string imageKey);

    /// <summary>
    /// Has an empty default body; implementations with queued or cached state override it.
    /// </summary>
    public void Reset() { }
}
