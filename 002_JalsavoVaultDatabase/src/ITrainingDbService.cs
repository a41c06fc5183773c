using Jalsavo.DataVault.Entities.Business.Training;

namespace Jalsavo.Vault.Database;

/// <summary>
/// Training configuration and record persistence.
/// </summary>
public interface ITrainingDbService
{
    Task<List<TrainingConfiguration>> GetConfigurations(string vaultId);
    Task<TrainingConfiguration?> GetConfiguration(string vaultId, string id);
    Task<TrainingConfiguration> AddConfiguration(string vaultId, TrainingConfiguration configuration);
    Task UpdateConfiguration(string vaultId, TrainingConfiguration configuration);
    Task<bool> DeleteConfiguration(string vaultId, string id);

    /// <summary>
    /// All training records in the vault.
    /// </summary>
    Task<List<TrainingRecord>> GetRecords(string vaultId);
    /// <summary>
    /// Returns a single record although DeleteRecordsForModel allows several rows for one model.
    /// </summary>
    Task<TrainingRecord?> GetRecordForModel(string vaultId, string modelId);
    Task<List<TrainingRecord>> GetRecordsForConfiguration(string vaultId, string configurationId);
    /// <summary>
    /// Nullable return, so an add can yield no record and callers must check.
    /// </summary>
    Task<TrainingRecord?> AddRecord(string vaultId, TrainingRecord record);

    /// <summary>Remove every training-record row for the given model id.
    /// Returns the number of rows deleted (0 if none matched).</summary>
    Task<int> DeleteRecordsForModel(string vaultId, string modelId);
}
