/*
 * Stores reference tolerance records in LiteDB, one collection per vault, and converts between the
 * stored DTOs and CompactMeasurement entities at each boundary. Every public method first resolves
 * the vault's collection through the private helper, then runs a single query, insert, update or
 * delete on it. String ids are parsed into ObjectId before lookups and deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Database.Lite.Converters;
using Database.Lite.Entities;
using DataVaultEntities = Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using DataVaultExceptions = Jalsavo.Vault.Database.Exceptions;
using LiteDB;
using LiteDB.Async;
using Jalsavo.Vault.Database;

namespace Database.Lite.Services
{
    public class ComparisonLiteDbService : IComparisonDbService
    {
        private LiteDatabaseAsync _database;

        public ComparisonLiteDbService(LiteDatabaseAsync database)
        {
            _database = database;
        }
        /// <summary>
        /// Wraps the synchronous GetCollection call in a completed task so callers can await it.
        /// For vault id "7" the collection name is reference_tolerances_7.
        /// </summary>
        private Task<ILiteCollectionAsync<ReferenceToleranceLiteDto>> GetReferenceTolerancesCollection(string vaultId)
        {
            return Task.FromResult(
                _database.GetCollection<ReferenceToleranceLiteDto>($"reference_tolerances_{vaultId}"));
        }
        public async Task<IEnumerable<DataVaultEntities.ReferenceTolerance>> GetReferenceConfigs(string vaultId)
        {
            // Loads the whole collection into memory, then keeps only records flagged
            // VisibleInGlobalReferenceManager. Hidden records stay stored and can still be read by
            // id. The ?? fallback yields an empty sequence rather than null.
            return (await (await GetReferenceTolerancesCollection(vaultId)).Query().ToListAsync())?.Where((ReferenceToleranceLiteDto dto) => dto.VisibleInGlobalReferenceManager)
                .Select((ReferenceToleranceLiteDto dto) => dto.ToEntity()) ?? Array.Empty<DataVaultEntities.ReferenceTolerance>();
        }
        public async Task<DataVaultEntities.ReferenceTolerance?> GetReferenceConfig(string vaultId, string id)
        {
            ReferenceToleranceLiteDto? val = await (await GetReferenceTolerancesCollection(vaultId)).FindByIdAsync(new ObjectId(id));
            return val?.ToEntity();
        }
        public async Task<DataVaultEntities.ReferenceTolerance> AddReferenceConfig(string vaultId, DataVaultEntities.ReferenceTolerance config)
        {
            ILiteCollectionAsync<ReferenceToleranceLiteDto> collection = await GetReferenceTolerancesCollection(vaultId);
            ReferenceToleranceLiteDto dto = config.ToLiteDto();
            
            // InsertAsync returns the new document id as a BsonValue. It is cast to ObjectId and
            // set on dto so the returned entity carries the id the database assigned.
            ObjectId id = (ObjectId)(await collection.InsertAsync(config.ToLiteDto()));
            dto.ObjectId = id;
            return dto.ToEntity();
        }
        public async Task UpdateReferenceConfig(string vaultId, DataVaultEntities.ReferenceTolerance config)
        {
            // The update is matched on the document id, so a config with no identifier is refused
            // before the collection is opened.
            if (string.IsNullOrEmpty(config.Identifier))
            {
                throw new DataVaultExceptions.VaultException("Cannot update reference config without an identifier.");
            }
            ILiteCollectionAsync<ReferenceToleranceLiteDto> collection = await GetReferenceTolerancesCollection(vaultId);
            ReferenceToleranceLiteDto dto = config.ToLiteDto();
            await collection.UpdateAsync(dto);
        }
        public async Task<bool> DeleteReferenceConfig(string vaultId, string id)
        {
            // Returns true only when a document with that id existed and was removed.
            return await (await GetReferenceTolerancesCollection(vaultId)).DeleteAsync(new ObjectId(id));
        }
    }
}
