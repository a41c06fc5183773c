/*
 * Stores extension results in LiteDB, with one collection per vault named "extension_results_"
 * plus the vault id. Every operation first gets that collection through GetResultsCollection,
 * which makes sure an ExtensionId index exists. Reads filter by extension, source and
 * configuration hash, then keep the highest algorithm version for each measurement. Writes upsert
 * by the four-part business key, and deletes remove all of an extension's results in the vault.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.Extensions;
using Jalsavo.Vault.Database;

namespace Database.Lite.Services
{
    public class ExtensionResultLiteDbService : IExtensionResultDbService
    {
        LiteDatabaseAsync _database;
        private readonly ConcurrentDictionary<string, Task> _indexPreparations = new();

        public ExtensionResultLiteDbService(LiteDatabaseAsync database)
        {
            _database = database;
        }

        private async Task<ILiteCollectionAsync<ExtensionResultLiteDto>> GetResultsCollection(string vaultId)
        {
            var name = "extension_results_" + vaultId;
            ILiteCollectionAsync<ExtensionResultLiteDto> collection = _database.GetCollection<ExtensionResultLiteDto>(name);

            // GetOrAdd caches the index task by collection name, so the index is ensured once per
            // name for this service instance. Concurrent callers then await the same cached task.
            await _indexPreparations.GetOrAdd(name, _ => collection.EnsureIndexAsync(result => result.ExtensionId));
            return collection;
        }

        public async Task<Dictionary<string, ExtensionResult>> GetResults(
            string vaultId,
            string extensionId,
            string sourceKey,
            string configurationHash)
        {
            var collection = await GetResultsCollection(vaultId);
            var results = await collection
                .Query()
                .Where(result => result.ExtensionId == extensionId &&
                                 result.SourceKey == sourceKey &&
                                 result.ConfigurationHash == configurationHash)
                .ToListAsync();

            var parsedResults = new Dictionary<string, ExtensionResult>();
            foreach (var result in results.Select(dto => LiteDtoConverters.ToEntity(dto)))
            {
                // If measurement m1 has stored versions 2 and 3, version 3 wins whatever the query
                // order. When versions are equal, the first one returned is kept.
                if (!parsedResults.TryGetValue(result.MeasurementId, out var existing) ||
                    existing.AlgorithmVersion < result.AlgorithmVersion)
                {
                    parsedResults[result.MeasurementId] = result;
                }
            }

            return parsedResults;
        }

        public async Task UpsertResult(string vaultId, ExtensionResult result)
        {
            var collection = await GetResultsCollection(vaultId);

            // Look up by business key first so we don't insert duplicates.
            // On hit we overwrite in place, preserving the original Identifier.
            var existing = await collection.FindOneAsync(candidate =>
                candidate.ExtensionId == result.ExtensionId &&
                candidate.SourceKey == result.SourceKey &&
                candidate.ConfigurationHash == result.ConfigurationHash &&
                candidate.MeasurementId == result.MeasurementId);

            if (existing != null)
            {
                result.Identifier = existing.Identifier;
                // UpdateAsync matches the stored document by _id, and the DTO derives _id from
                // Identifier.
                await collection.UpdateAsync(result.ToLiteDto());
                return;
            }

            var dto = result.ToLiteDto();
            // The new id is written back to result.Identifier, so the caller's entity carries it
            // after the insert.
            dto.ObjectId = LiteDB.ObjectId.NewObjectId();
            result.Identifier = dto.Identifier;
            await collection.InsertAsync(dto);
        }

        public async Task<int> DeleteResults(string vaultId, string extensionId)
        {
            var collection = await GetResultsCollection(vaultId);
            // Returns the number of deleted documents. This is zero when the extension has no
            // results in this vault.
            return await collection.DeleteManyAsync(result => result.ExtensionId == extensionId);
        }
    }
}
