/*
 * Persists image recipes together with their per-vault activations and results in LiteDB. Recipes
 * live in a single image_recipes collection shared by all vaults. Activations and results each get
 * a collection per vault. An activation belongs to a bundle, and each result is keyed by the
 * activation id and the measurement id. Deleting an activation first removes its results. Results
 * are written through an upsert that keeps at most one document per activation and measurement
 * pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Database.Lite.Converters;
using Database.Lite.Entities;
using DataVaultEntities = Jalsavo.DataVault.Entities.Business.ImageLab;
using DataVaultExceptions = Jalsavo.Vault.Database.Exceptions;
using LiteDB;
using LiteDB.Async;
using Jalsavo.Vault.Database;

namespace Database.Lite.Services
{
    public class ImageRecipeLiteDbService : IImageRecipeDbService
    {
        private LiteDatabaseAsync _database;

        public ImageRecipeLiteDbService(LiteDatabaseAsync database)
        {
            _database = database;
        }
        /// <summary>
        /// No vault id is involved, so every vault reads and writes the same recipe set.
        /// </summary>
        private ILiteCollectionAsync<ImageRecipeLiteDto> GetCollection()
        {
            return _database.GetCollection<ImageRecipeLiteDto>("image_recipes");
        }
        public async Task<List<DataVaultEntities.ImageRecipe>> GetRecipes()
        {
            // Loads all recipes and sorts them by Name with an ordinal, case-insensitive
            // comparison, so "alpha" and "Alpha" sort together ahead of "beta".
            return (await GetCollection().Query().ToListAsync())
                .Select((ImageRecipeLiteDto dto) => dto.ToEntity())
                .OrderBy((DataVaultEntities.ImageRecipe recipe) => recipe.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        public async Task<DataVaultEntities.ImageRecipe?> GetRecipe(string id)
        {
            ImageRecipeLiteDto? val = await GetCollection().FindByIdAsync(new ObjectId(id));
            return val?.ToEntity();
        }
        public async Task<DataVaultEntities.ImageRecipe> AddRecipe(DataVaultEntities.ImageRecipe recipe)
        {
            ILiteCollectionAsync<ImageRecipeLiteDto> collection = GetCollection();
            ImageRecipeLiteDto dto = recipe.ToLiteDto();
            ImageRecipeLiteDto obj = dto;
            
            // The id returned by InsertAsync is set on obj, the same instance as dto, so the
            // returned entity includes the new identifier.
            ObjectId id = (ObjectId)(await collection.InsertAsync(dto));
            obj.ObjectId = id;
            return dto.ToEntity();
        }
        public async Task UpdateRecipe(DataVaultEntities.ImageRecipe recipe)
        {
            // Updates are matched on the document id, so a recipe with no identifier is rejected
            // first.
            if (string.IsNullOrEmpty(recipe.Identifier))
            {
                throw new DataVaultExceptions.VaultException("Cannot update an image recipe without an identifier.");
            }
            ILiteCollectionAsync<ImageRecipeLiteDto> collection = GetCollection();
            await collection.UpdateAsync(recipe.ToLiteDto());
        }
        public async Task<bool> DeleteRecipe(string id)
        {
            return await GetCollection().DeleteAsync(new ObjectId(id));
        }
        /// <summary>
        /// For vault "A" the collection names are image_recipe_activations_A and
        /// image_recipe_results_A.
        /// </summary>
        private ILiteCollectionAsync<ImageRecipeActivationLiteDto> GetActivationsCollection(string vaultId)
        {
            return _database.GetCollection<ImageRecipeActivationLiteDto>($"image_recipe_activations_{vaultId}");
        }
        private ILiteCollectionAsync<ImageRecipeResultLiteDto> GetResultsCollection(string vaultId)
        {
            return _database.GetCollection<ImageRecipeResultLiteDto>($"image_recipe_results_{vaultId}");
        }
        public async Task<List<DataVaultEntities.ImageRecipeActivation>> GetActivations(string vaultId, string bundleId)
        {
            // The BundleId filter is part of the LiteDB query, so only the matching activations
            // are loaded. An unknown bundle gives an empty list.
            return (await GetActivationsCollection(vaultId).Query().Where((ImageRecipeActivationLiteDto activation) => activation.BundleId == bundleId).ToListAsync()).Select((ImageRecipeActivationLiteDto dto) => dto.ToEntity()).ToList();
        }
        public async Task<DataVaultEntities.ImageRecipeActivation> AddActivation(string vaultId, DataVaultEntities.ImageRecipeActivation activation)
        {
            ILiteCollectionAsync<ImageRecipeActivationLiteDto> collection = GetActivationsCollection(vaultId);
            ImageRecipeActivationLiteDto dto = activation.ToLiteDto();
            ImageRecipeActivationLiteDto obj = dto;
            
            ObjectId id = (ObjectId)(await collection.InsertAsync(dto));
            obj.ObjectId = id;
            return dto.ToEntity();
        }
        public async Task UpdateActivation(string vaultId, DataVaultEntities.ImageRecipeActivation activation)
        {
            if (string.IsNullOrEmpty(activation.Identifier))
            {
                throw new DataVaultExceptions.VaultException("Cannot update an image recipe activation without an identifier.");
            }
            ILiteCollectionAsync<ImageRecipeActivationLiteDto> collection = GetActivationsCollection(vaultId);
            await collection.UpdateAsync(activation.ToLiteDto());
        }
        public async Task<bool> DeleteActivation(string vaultId, string id)
        {
            // Results are removed before the activation itself. If the result delete throws, the
            // activation remains, and its results can still be found by its id.
            await DeleteResultsForActivation(vaultId, id);
            return await GetActivationsCollection(vaultId).DeleteAsync(new ObjectId(id));
        }
        public async Task<Dictionary<string, DataVaultEntities.ImageRecipeResult>> GetResultsForActivation(string vaultId, string activationId)
        {
            // Builds a map from MeasurementId to result. ToDictionary throws if two stored results
            // for this activation share a MeasurementId, which is why writes go through
            // UpsertResult.
            return (await GetResultsCollection(vaultId).Query().Where((ImageRecipeResultLiteDto result) => result.ActivationId == activationId).ToListAsync()).Select((ImageRecipeResultLiteDto dto) => dto.ToEntity()).ToDictionary((DataVaultEntities.ImageRecipeResult result) => result.MeasurementId, (DataVaultEntities.ImageRecipeResult result) => result);
        }
        public async Task UpsertResult(string vaultId, DataVaultEntities.ImageRecipeResult result)
        {
            ILiteCollectionAsync<ImageRecipeResultLiteDto> collection = GetResultsCollection(vaultId);
            // Finds any existing result for the same activation and measurement pair. This lookup
            // decides between an update and an insert.
            ImageRecipeResultLiteDto dto = await collection.FindOneAsync((ImageRecipeResultLiteDto candidate) => candidate.ActivationId == result.ActivationId && candidate.MeasurementId == result.MeasurementId);
            if (dto != null)
            {
                // Copies the stored identifier onto the caller's result object, so the update
                // targets the existing document and the caller sees that id afterwards.
                result.Identifier = dto.Identifier;
                await collection.UpdateAsync(result.ToLiteDto());
            }
            else
            {
                ImageRecipeResultLiteDto obj = result.ToLiteDto();
                // The new document is given a fresh ObjectId before insertion. The caller's result
                // object itself is not given this id.
                obj.ObjectId = ObjectId.NewObjectId();
                await collection.InsertAsync(obj);
            }
        }
        public async Task<int> DeleteResultsForActivation(string vaultId, string activationId)
        {
            // Returns how many results were removed. The count is 0 when the activation has none.
            return await GetResultsCollection(vaultId).DeleteManyAsync((ImageRecipeResultLiteDto result) => result.ActivationId == activationId);
        }
    }
}
