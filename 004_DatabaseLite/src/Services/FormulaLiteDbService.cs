/*
 * Persists formula columns and formula row rules in LiteDB, each kind in its own collection per
 * vault. The two groups of methods mirror each other: list, get by id, add, update and delete.
 * Each opens the matching collection, converts the entity to a LiteDB DTO on the way in and back
 * to an entity on the way out. Columns and row rules are stored and deleted independently, so
 * deleting a column leaves row rules untouched.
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
    public class FormulaLiteDbService : IFormulaDbService
    {
        private LiteDatabaseAsync _database;

        public FormulaLiteDbService(LiteDatabaseAsync database)
        {
            _database = database;
        }
        /// <summary>
        /// Each vault gets its own collection: vault id "A" maps to formula_columns_A. The same
        /// vault id must be passed to every call that works on one column.
        /// </summary>
        private ILiteCollectionAsync<FormulaColumnLiteDto> GetColumnsCollection(string vaultId)
        {
            return _database.GetCollection<FormulaColumnLiteDto>($"formula_columns_{vaultId}");
        }
        /// <summary>
        /// Row rules for vault "A" live in formula_row_rules_A, separate from that vault's columns.
        /// </summary>
        private ILiteCollectionAsync<FormulaRowRuleLiteDto> GetRowRulesCollection(string vaultId)
        {
            return _database.GetCollection<FormulaRowRuleLiteDto>($"formula_row_rules_{vaultId}");
        }
        public async Task<IEnumerable<DataVaultEntities.FormulaColumn>> GetFormulaColumns(string vaultId)
        {
            // Returns every stored column with no filtering, converted lazily as the sequence is
            // enumerated. An empty collection gives an empty sequence.
            return (await GetColumnsCollection(vaultId).Query().ToListAsync())?.Select((FormulaColumnLiteDto dto) => dto.ToEntity()) ?? Array.Empty<DataVaultEntities.FormulaColumn>();
        }
        public async Task<DataVaultEntities.FormulaColumn?> GetFormulaColumn(string vaultId, string id)
        {
            // id must be the string form of an ObjectId. A document that is not found produces
            // null rather than an exception.
            FormulaColumnLiteDto? val = await GetColumnsCollection(vaultId).FindByIdAsync(new ObjectId(id));
            return val?.ToEntity();
        }
        public async Task<DataVaultEntities.FormulaColumn> AddFormulaColumn(string vaultId, DataVaultEntities.FormulaColumn column)
        {
            ILiteCollectionAsync<FormulaColumnLiteDto> collection = GetColumnsCollection(vaultId);
            FormulaColumnLiteDto dto = column.ToLiteDto();
            FormulaColumnLiteDto obj = dto;
            
            // The id returned by InsertAsync is cast to ObjectId and written onto obj, which is
            // the same instance as dto. The entity built from dto therefore carries the
            // database-assigned id.
            ObjectId id = (ObjectId)(await collection.InsertAsync(column.ToLiteDto()));
            obj.ObjectId = id;
            return dto.ToEntity();
        }
        public async Task UpdateFormulaColumn(string vaultId, DataVaultEntities.FormulaColumn column)
        {
            // Updates are matched on the document id, so a column without an identifier is
            // rejected before any database work.
            if (string.IsNullOrEmpty(column.Identifier))
            {
                throw new DataVaultExceptions.VaultException("Cannot update formula column without an identifier.");
            }
            ILiteCollectionAsync<FormulaColumnLiteDto> collection = GetColumnsCollection(vaultId);
            await collection.UpdateAsync(column.ToLiteDto());
        }
        public async Task<bool> DeleteFormulaColumn(string vaultId, string id)
        {
            // Returns false when no column with that id exists.
            return await GetColumnsCollection(vaultId).DeleteAsync(new ObjectId(id));
        }
        public async Task<IEnumerable<DataVaultEntities.FormulaRowRule>> GetRowRules(string vaultId)
        {
            // Works the same way as GetFormulaColumns, but on the row rule collection.
            return (await GetRowRulesCollection(vaultId).Query().ToListAsync())?.Select((FormulaRowRuleLiteDto dto) => dto.ToEntity()) ?? Array.Empty<DataVaultEntities.FormulaRowRule>();
        }
        public async Task<DataVaultEntities.FormulaRowRule?> GetRowRule(string vaultId, string id)
        {
            FormulaRowRuleLiteDto? val = await GetRowRulesCollection(vaultId).FindByIdAsync(new ObjectId(id));
            return val?.ToEntity();
        }
        public async Task<DataVaultEntities.FormulaRowRule> AddRowRule(string vaultId, DataVaultEntities.FormulaRowRule rule)
        {
            ILiteCollectionAsync<FormulaRowRuleLiteDto> collection = GetRowRulesCollection(vaultId);
            FormulaRowRuleLiteDto dto = rule.ToLiteDto();
            FormulaRowRuleLiteDto obj = dto;
            
            // As with columns, the assigned id is copied onto the shared dto instance before the
            // entity is built from it.
            ObjectId id = (ObjectId)(await collection.InsertAsync(rule.ToLiteDto()));
            obj.ObjectId = id;
            return dto.ToEntity();
        }
        public async Task UpdateRowRule(string vaultId, DataVaultEntities.FormulaRowRule rule)
        {
            // Same guard as for columns: an empty identifier is refused before opening the
            // collection.
            if (string.IsNullOrEmpty(rule.Identifier))
            {
                throw new DataVaultExceptions.VaultException("Cannot update formula row rule without an identifier.");
            }
            ILiteCollectionAsync<FormulaRowRuleLiteDto> collection = GetRowRulesCollection(vaultId);
            await collection.UpdateAsync(rule.ToLiteDto());
        }
        public async Task<bool> DeleteRowRule(string vaultId, string id)
        {
            // Returns true only if a row rule with that id was removed.
            return await GetRowRulesCollection(vaultId).DeleteAsync(new ObjectId(id));
        }
    }
}
