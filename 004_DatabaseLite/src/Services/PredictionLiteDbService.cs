/*
 * Stores prediction models and their results for each vault in two LiteDB collections, named with
 * the vault id as a suffix. Results are linked to a model only by a ModelId string that must equal
 * the model's id. Deleting a model therefore clears its results first. Ids passed in as strings
 * are parsed into LiteDB ObjectIds for lookups and deletes.
 */
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;

namespace Database.Lite.Services;

/// <summary>
/// Embedded key/value database based on LiteDb. Use the Async API.
/// </summary>
/// <remarks>Lives in the shared main DatabaseService; per-vault partitioning via collection names</remarks>
public class PredictionLiteDbService(LiteDatabaseAsync database) : IPredictionDbService
{
    // data access object for LiteDB
    private readonly LiteDatabaseAsync _database = database;

    #region Lifecycle Methods
    #endregion

    #region Interface Methods

    private ILiteCollectionAsync<PredictionModelLiteDto> GetModelsCollection(string vaultId) => _database.GetCollection<PredictionModelLiteDto>($"prediction_models_{vaultId}");
    
    private ILiteCollectionAsync<PredictionResultLiteDto> GetResultsCollection(string vaultId) => _database.GetCollection<PredictionResultLiteDto>($"prediction_results_{vaultId}");

    public async Task<IEnumerable<PredictionModel>> GetModels(string vaultId)
    {
        // An empty collection yields an empty sequence. Entities are converted lazily each time
        // the returned sequence is enumerated.
        return await GetModelsCollection(vaultId).Query().ToListAsync() is { } dtos
            ? dtos.Select(dto => dto.ToEntity())
            : [];
    }

    public async Task<PredictionModel?> GetModel(string vaultId, string id)
    {
        // The id must be a string that the ObjectId constructor accepts, otherwise construction
        // throws before any lookup. An unknown but valid id returns null.
        return await GetModelsCollection(vaultId).FindByIdAsync(new ObjectId(id)) is { } dto ? dto.ToEntity() : null;
    }

    public async Task<PredictionModel> AddModel(string vaultId, PredictionModel model)
    {
        var dto = model.ToLiteDto();
        // The id returned by the insert is cast to ObjectId, so the cast throws if the stored id
        // is of any other BSON type.
        dto.ObjectId = (ObjectId)await GetModelsCollection(vaultId).InsertAsync(model.ToLiteDto());
        return dto.ToEntity();
    }

    /// <summary>
    /// The identifier check only rejects null or empty. A non-empty id that matches no stored model
    /// is passed on to UpdateAsync unchanged.
    /// </summary>
    public async Task UpdateModel(string vaultId, PredictionModel model)
    {
        // cannot continue without an id
        if (string.IsNullOrEmpty(model.Identifier))
            throw new VaultException("Cannot update prediction model without an identifier.");

        await GetModelsCollection(vaultId).UpdateAsync(model.ToLiteDto());
    }

    public async Task<bool> DeleteModel(string vaultId, string id)
    {
        // Also drop the results for this model so they aren't left orphaned
        await DeleteResultsForModel(vaultId, id);
        // The results are already deleted by this point, so they stay removed even when this
        // returns false because no model had that id.
        return await GetModelsCollection(vaultId).DeleteAsync(new ObjectId(id));
    }

    public async Task<IEnumerable<PredictionResult>> GetResultsForModel(string vaultId, string modelId)
    {
        // The filter compares the string id exactly, so a result whose ModelId differs in case or
        // format will not match.
        var dtos = await GetResultsCollection(vaultId).Query().Where(result => result.ModelId == modelId).ToListAsync();
        return dtos?.Select(dto => dto.ToEntity()) ?? [];
    }

    public async Task UpsertResult(string vaultId, PredictionResult result)
    {
        // Inserts the result when its id is new and replaces the stored document when the id
        // already exists.
        await GetResultsCollection(vaultId).UpsertAsync(result.ToLiteDto());
    }

    public async Task DeleteResultsForModel(string vaultId, string modelId)
    {
        await GetResultsCollection(vaultId).DeleteManyAsync(result => result.ModelId == modelId);
    }

    #endregion
}
