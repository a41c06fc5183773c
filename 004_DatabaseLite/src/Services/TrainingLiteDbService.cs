/*
 * Stores training configurations and training records in two LiteDB collections per vault,
 * converting between business entities and Lite DTOs. Configurations are addressed by ObjectId and
 * listed by name. Records link to a configuration and a model by string ids and are listed newest
 * first or by descending version. Add methods write the id returned by InsertAsync back into the
 * DTO before converting, so the returned entity carries its stored identifier.
 */
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.Training;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;

namespace Database.Lite.Services;

public class TrainingLiteDbService : ITrainingDbService
{
    private LiteDatabaseAsync _database;

    public TrainingLiteDbService(LiteDatabaseAsync database)
    {
        _database = database;
    }

    /// <summary>
    /// Configurations and records use separate collections suffixed with vaultId, for example
    /// training_configurations_v1 and training_records_v1.
    /// </summary>
    private ILiteCollectionAsync<TrainingConfigurationLiteDto> GetConfigurationsCollection(string vaultId)
    {
        return _database.GetCollection<TrainingConfigurationLiteDto>($"training_configurations_{vaultId}");
    }

    private ILiteCollectionAsync<TrainingRecordLiteDto> GetRecordsCollection(string vaultId)
    {
        return _database.GetCollection<TrainingRecordLiteDto>($"training_records_{vaultId}");
    }

    public async Task<List<TrainingConfiguration>> GetConfigurations(string vaultId)
    {
        var dtoConfigurations = await GetConfigurationsCollection(vaultId)
            .Query()
            .ToListAsync();

        // Sorting is ordinal and case-insensitive, so "alpha" and "Alpha" compare equal and "b"
        // sorts after "A".
        return dtoConfigurations
            .Select(dto => dto.ToEntity())
            .OrderBy(configuration => configuration.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<TrainingConfiguration?> GetConfiguration(string vaultId, string id)
    {
        // id must parse as an ObjectId; an id with no stored configuration yields null.
        var dtoConfiguration = await GetConfigurationsCollection(vaultId)
            .FindByIdAsync(new LiteDB.ObjectId(id));

        return dtoConfiguration?.ToEntity();
    }

    public async Task<TrainingConfiguration?> AddConfiguration(string vaultId, TrainingConfiguration configuration)
    {
        var dto = configuration.ToLiteDto();

        // InsertAsync returns the document id as a BsonValue. Casting it to ObjectId and storing
        // it on the DTO makes the entity returned below carry that id.
        dto.ObjectId = (LiteDB.ObjectId) await GetConfigurationsCollection(vaultId).InsertAsync(dto);

        return dto.ToEntity();
    }

    public async Task UpdateConfiguration(string vaultId, TrainingConfiguration configuration)
    {
        // UpdateAsync finds the stored document by the DTO's id, so a null or empty identifier
        // throws VaultException before any write.
        if (String.IsNullOrEmpty(configuration.Identifier))
        {
            throw new VaultException("Cannot update a training configuration without an identifier.");
        }

        await GetConfigurationsCollection(vaultId).UpdateAsync(configuration.ToLiteDto());
    }

    public async Task<bool> DeleteConfiguration(string vaultId, string id)
    {
        // Returns false when no configuration had that id; records referring to it stay in place.
        return await GetConfigurationsCollection(vaultId).DeleteAsync(new LiteDB.ObjectId(id));
    }

    public async Task<List<TrainingRecord>> GetRecords(string vaultId)
    {
        var dtoRecords = await GetRecordsCollection(vaultId)
            .Query()
            .ToListAsync();

        return dtoRecords
            .Select(dto => dto.ToEntity())
            // Newest first
            .OrderByDescending(record => record.TrainedAt)
            .ToList();
    }

    public async Task<TrainingRecord?> GetRecordForModel(string vaultId, string modelId)
    {
        // FindOneAsync returns a single match, so if several records share modelId only one comes
        // back.
        var dtoRecord = await GetRecordsCollection(vaultId)
            .FindOneAsync(record => record.ModelId == modelId);

        return dtoRecord?.ToEntity();
    }

    public async Task<List<TrainingRecord>> GetRecordsForConfiguration(string vaultId, string configurationId)
    {
        var dtoRecords = await GetRecordsCollection(vaultId)
            .Query()
            .Where(record => record.ConfigurationId == configurationId)
            .ToListAsync();

        // Descending Version puts the configuration's latest version first.
        return dtoRecords
            .Select(dto => dto.ToEntity())
            .OrderByDescending(record => record.Version)
            .ToList();
    }

    public async Task<TrainingRecord?> AddRecord(string vaultId, TrainingRecord record)
    {
        var dto = record.ToLiteDto();

        // Same id write-back as AddConfiguration.
        dto.ObjectId = (LiteDB.ObjectId) await GetRecordsCollection(vaultId).InsertAsync(dto);

        return dto.ToEntity();
    }

    public async Task<int> DeleteRecordsForModel(string vaultId, string modelId)
    {
        // Returns how many records referred to modelId.
        return await GetRecordsCollection(vaultId)
            .DeleteManyAsync(record => record.ModelId == modelId);
    }
}
