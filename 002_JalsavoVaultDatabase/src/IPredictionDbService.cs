/*
 * Declares vault-scoped persistence for prediction models and their results. Results are read and
 * cleared by model id, and they are written by upsert rather than add.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Jalsavo.Vault.Database;

public interface IPredictionDbService
{
    Task<IEnumerable<PredictionModel>> GetModels(string vaultId);
    Task<PredictionModel?> GetModel(string vaultId, string id);
    Task<PredictionModel> AddModel(string vaultId, PredictionModel model);
    Task UpdateModel(string vaultId, PredictionModel model);
    Task<bool> DeleteModel(string vaultId, string id);

    Task<IEnumerable<PredictionResult>> GetResultsForModel(string vaultId, string modelId);
    Task UpsertResult(string vaultId, PredictionResult result);
    /// <summary>
    /// Unlike the model delete, this returns neither a count nor a flag.
    /// </summary>
    Task DeleteResultsForModel(string vaultId, string modelId);
}
