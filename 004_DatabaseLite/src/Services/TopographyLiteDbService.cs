/*
 * Keeps topography results in a per-vault LiteDB collection, matched by the pair of source metric
 * id and measurement id. UpsertResult first looks for a document with that pair. It then either
 * updates that document under its stored identifier or inserts a new one with a fresh ObjectId.
 * Reads and deletes both select by source metric id.
 */
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.Topography;
using Jalsavo.Vault.Database;

namespace Database.Lite.Services;

public class TopographyLiteDbService : ITopographyDbService
{
    private LiteDatabaseAsync _database;

    public TopographyLiteDbService(LiteDatabaseAsync database)
    {
        _database = database;
    }

    private ILiteCollectionAsync<TopographyResultLiteDto> GetResultsCollection(string vaultId)
    {
        return _database.GetCollection<TopographyResultLiteDto>($"topography_results_{vaultId}");
    }

    public async Task<Dictionary<string, TopographyResult>> GetResultsForSource(string vaultId, string sourceMetricId)
    {
        var dtoResults = await GetResultsCollection(vaultId)
            .Query()
            .Where(result => result.SourceMetricId == sourceMetricId)
            .ToListAsync();

        // ToDictionary throws on a repeated MeasurementId, so the collection must hold one result
        // per source and measurement, as UpsertResult keeps it.
        return dtoResults
            .Select(dto => dto.ToEntity())
            .ToDictionary(result => result.MeasurementId, result => result);
    }

    public async Task UpsertResult(string vaultId, TopographyResult result)
    {
        var collection = GetResultsCollection(vaultId);

        var existing = await collection.FindOneAsync(candidate =>
            candidate.SourceMetricId == result.SourceMetricId &&
            candidate.MeasurementId == result.MeasurementId);

        if (existing is not null)
        {
            // The caller's result object is changed here: it takes the stored identifier, so
            // ToLiteDto yields a document with the existing id and UpdateAsync replaces that
            // document.
            result.Identifier = existing.Identifier;

            await collection.UpdateAsync(result.ToLiteDto());
        }
        else
        {
            var dto = result.ToLiteDto();

            // A new ObjectId is set before insert, so each inserted result gets its own id
            // whatever identifier it arrived with.
            dto.ObjectId = LiteDB.ObjectId.NewObjectId();

            await collection.InsertAsync(dto);
        }
    }

    public async Task<int> DeleteResultsForSource(string vaultId, string sourceMetricId)
    {
        return await GetResultsCollection(vaultId)
            .DeleteManyAsync(result => result.SourceMetricId == sourceMetricId);
    }
}
