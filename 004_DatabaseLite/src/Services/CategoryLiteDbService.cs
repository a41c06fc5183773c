/*
 * Keeps each vault's category data in LiteDB collections named by a fixed prefix plus the vault
 * id: category definitions, their instances, links between instance pairs, and a record of applied
 * migrations. Definitions are keyed by their string identifier, while instances and links use
 * ObjectId keys that callers pass as strings. The secondary indexes of the instance and link
 * collections are built once per collection name per service object, by caching the index task.
 * EnsureSystemCategories can be repeated because it only inserts what is missing. Links store
 * their pair in ordinal order so that both orders map to one document.
 */
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;
using System.Collections.Concurrent;

namespace Database.Lite.Services
{

    /// <summary>
    /// LiteDB implementation of <see cref="ICategoryDbService"/>.
    /// Category definitions + instances + links live in per-vault collections
    /// inside the vault database (consistent with how other per-vault data is stored).
    /// </summary>
    public class CategoryLiteDbService : ICategoryDbService
    {
        /// <summary>
        /// Name of the UTC timestamp field in each migration document.
        /// </summary>
        private const string AppliedAtField = "applied_at";

        private readonly LiteDatabaseAsync _db;
        /// <summary>
        /// Keyed by collection name. The value is the index-creation task, so concurrent callers
        /// await the same work instead of each building indexes.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _indexPreparations;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="database">The LiteDB database.</param>
        public CategoryLiteDbService(LiteDatabaseAsync database)
        {
            _db = database;
            _indexPreparations = new ConcurrentDictionary<string, Task>();
        }

        private Task PrepareIndexesOnce(string collectionKey, Func<Task> createIndexes)
        {
            // Only one task is ever stored per key, and every caller awaits that stored task. If
            // index creation throws, the faulted task stays stored and every later await for that
            // collection rethrows the same exception.
            return _indexPreparations.GetOrAdd(collectionKey, static (_, factory) => factory(), createIndexes);
        }

        private Task<ILiteCollectionAsync<CategoryDefinitionLiteDto>> GetCategoriesCollection(string vaultId)
        {
            // Wrapped in a completed task only to match the awaitable shape of the other getters;
            // definitions get no secondary index.
            return Task.FromResult(_db.GetCollection<CategoryDefinitionLiteDto>("categories_" + vaultId));
        }

        private async Task<ILiteCollectionAsync<CategoryInstanceLiteDto>> GetInstancesCollection(string vaultId)
        {
            var name = "category_instances_" + vaultId;
            var collection = _db.GetCollection<CategoryInstanceLiteDto>(name);
            // The CategoryId index serves the GetInstances filter, DeleteInstancesByCategory and
            // the seeding lookup.
            await PrepareIndexesOnce(name, () => collection.EnsureIndexAsync(item => item.CategoryId));
            return collection;
        }

        private async Task<ILiteCollectionAsync<CategoryLinkLiteDto>> GetLinksCollection(string vaultId)
        {
            var name = "category_links_" + vaultId;
            var collection = _db.GetCollection<CategoryLinkLiteDto>(name);
            // Both endpoints are indexed because AddLink looks up by both and
            // RemoveLinksForInstance matches either one.
            await PrepareIndexesOnce(name, async () =>
            {
                await collection.EnsureIndexAsync(item => item.InstanceAId);
                await collection.EnsureIndexAsync(item => item.InstanceBId);
            });
            return collection;
        }

        private Task<ILiteCollectionAsync<BsonDocument>> GetMigrationsCollection(string vaultId)
        {
            // Untyped collection; each document's _id is the migration id string.
            return Task.FromResult(_db.GetCollection("migrations_" + vaultId));
        }

        /// <inheritdoc/>
        public async Task EnsureSystemCategories(string vaultId)
        {
            var categories = await GetCategoriesCollection(vaultId);

            // Identifier is the document id, so FindByIdAsync below tests whether a definition
            // exists. An existing definition is left as stored even when its icon, color or order
            // differ from these values.
            var systemCategories = new[]
            {
                new CategoryDefinition { Identifier = "project", IsSystem = true, Icon = "briefcase", Color = "#007aff", SortOrder = 1 },
                new CategoryDefinition { Identifier = "batch", IsSystem = true, Icon = "layers", Color = "#ff9500", SortOrder = 2 },
                new CategoryDefinition { Identifier = "material", IsSystem = true, Icon = "package", Color = "#34c759", SortOrder = 3 },
                new CategoryDefinition { Identifier = "customer", IsSystem = true, Icon = "users", Color = "#af52de", SortOrder = 4 },
                new CategoryDefinition { Identifier = "ai_dataset", IsSystem = true, Kind = CategoryKind.Dataset, Icon = "split", Color = "#5ac8fa", SortOrder = 5 }
            };

            foreach (var category in systemCategories)
            {
                var existing = await categories.FindByIdAsync(category.Identifier);
                if (existing == null)
                {
                    await categories.InsertAsync(category.ToLiteDto());
                }
            }

            // The split instances are checked on every call, even when all definitions already
            // existed.
            await EnsureAiDatasetInstances(vaultId);
        }

        private async Task EnsureAiDatasetInstances(string vaultId)
        {
            var instances = await GetInstancesCollection(vaultId);

            var splitDefinitions = new[]
            {
                (Key: "training", Name: "Training", Color: "#34c759"),
                (Key: "validation", Name: "Validation", Color: "#ff9500"),
                (Key: "test", Name: "Test", Color: "#ff3b30")
            };

            foreach (var (key, name, color) in splitDefinitions)
            {
                // Matched by category and SystemKey rather than by Name, so an instance whose Name
                // has changed still counts as present and is not inserted again.
                var existing = await instances.FindOneAsync(item => item.CategoryId == "ai_dataset" && item.SystemKey == key);
                if (existing == null)
                {
                    await instances.InsertAsync(new CategoryInstance
                    {
                        CategoryId = "ai_dataset",
                        Name = name,
                        Color = color,
                        SystemKey = key
                    }.ToLiteDto());
                }
            }
        }

        /// <inheritdoc/>
        public async Task<List<CategoryDefinition>> GetCategories(string vaultId)
        {
            var collection = await GetCategoriesCollection(vaultId);
            var dtos = await collection.Query().ToListAsync();
            // Descending on a bool puts system categories first, then SortOrder, then name
            // ignoring case. For example, system "project" with SortOrder 1 comes before a user
            // category with SortOrder 0.
            return dtos.Select(dto => dto.ToEntity())
                       .OrderByDescending(category => category.IsSystem)
                       .ThenBy(category => category.SortOrder)
                       .ThenBy(category => category.Name, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }

        /// <inheritdoc/>
        public async Task<CategoryDefinition?> GetCategory(string vaultId, string categoryId)
        {
            var collection = await GetCategoriesCollection(vaultId);
            var dto = await collection.FindByIdAsync(categoryId);
            return dto?.ToEntity();
        }

        /// <inheritdoc/>
        public async Task<CategoryDefinition> AddCategory(string vaultId, CategoryDefinition category)
        {
            var collection = await GetCategoriesCollection(vaultId);
            // Only a null identifier is filled in; an empty string is kept. The generated ObjectId
            // is stored as its string form, unlike instances, whose keys stay ObjectId.
            category.Identifier ??= ObjectId.NewObjectId().ToString();
            await collection.InsertAsync(category.ToLiteDto());
            // Returns the caller's object, now carrying the identifier, not a copy re-read from
            // the collection.
            return category;
        }

        /// <inheritdoc/>
        public async Task UpdateCategory(string vaultId, CategoryDefinition category)
        {
            if (string.IsNullOrEmpty(category.Identifier))
            {
                throw new VaultException("Cannot update a category without an identifier.");
            }

            var collection = await GetCategoriesCollection(vaultId);
            await collection.UpdateAsync(category.ToLiteDto());
        }

        /// <inheritdoc/>
        public async Task<bool> DeleteCategory(string vaultId, string categoryId)
        {
            var collection = await GetCategoriesCollection(vaultId);
            // Removes only the definition document; its instances stay until
            // DeleteInstancesByCategory is called.
            return await collection.DeleteAsync(categoryId);
        }

        /// <inheritdoc/>
        public async Task<List<CategoryInstance>> GetInstances(string vaultId, string categoryId = null)
        {
            var collection = await GetInstancesCollection(vaultId);
            // A null categoryId returns every instance in the vault.
            var query = categoryId == null
                ? collection.Query()
                : collection.Query().Where(item => item.CategoryId == categoryId);

            var dtos = await query.ToListAsync();
            return dtos.Select(dto => dto.ToEntity())
                       .OrderBy(instance => instance.Name, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }

        /// <inheritdoc/>
        public async Task<CategoryInstance?> GetInstance(string vaultId, string instanceId)
        {
            var collection = await GetInstancesCollection(vaultId);
            // The string id is parsed into an ObjectId, and a malformed id throws here.
            var dto = await collection.FindByIdAsync(new ObjectId(instanceId));
            return dto?.ToEntity();
        }

        /// <inheritdoc/>
        public async Task<CategoryInstance> AddInstance(string vaultId, CategoryInstance instance)
        {
            var collection = await GetInstancesCollection(vaultId);
            var dto = instance.ToLiteDto();
            // Same pattern as other inserts: the generated id is written back so the returned
            // entity carries it.
            dto.ObjectId = (ObjectId)await collection.InsertAsync(dto);
            return dto.ToEntity();
        }

        /// <inheritdoc/>
        public async Task UpdateInstance(string vaultId, CategoryInstance instance)
        {
            if (string.IsNullOrEmpty(instance.Identifier))
            {
                throw new VaultException("Cannot update a category instance without an identifier.");
            }

            var collection = await GetInstancesCollection(vaultId);
            await collection.UpdateAsync(instance.ToLiteDto());
        }

        /// <inheritdoc/>
        public async Task<bool> DeleteInstance(string vaultId, string instanceId)
        {
            var collection = await GetInstancesCollection(vaultId);
            // Links that mention this instance are not touched; RemoveLinksForInstance deletes
            // them.
            return await collection.DeleteAsync(new ObjectId(instanceId));
        }

        /// <inheritdoc/>
        public async Task<int> DeleteInstancesByCategory(string vaultId, string categoryId)
        {
            var collection = await GetInstancesCollection(vaultId);
            // Returns how many instances were deleted, which is 0 when none matched.
            return await collection.DeleteManyAsync(item => item.CategoryId == categoryId);
        }

        /// <inheritdoc/>
        public async Task<List<CategoryLink>> GetLinks(string vaultId)
        {
            var collection = await GetLinksCollection(vaultId);
            var dtos = await collection.Query().ToListAsync();
            return dtos.Select(dto => dto.ToEntity()).ToList();
        }

        /// <inheritdoc/>
        public async Task<CategoryLink> AddLink(string vaultId, string instanceAId, string instanceBId)
        {
            // Checked with ordinal string equality before the pair is reordered.
            if (instanceAId == instanceBId)
            {
                throw new VaultException("Cannot link a category instance to itself.");
            }

            // Canonicalize the pair order so each pair is stored once.
            (var first, var second) = string.CompareOrdinal(instanceAId, instanceBId) < 0 ? (instanceAId, instanceBId) : (instanceBId, instanceAId);

            var collection = await GetLinksCollection(vaultId);
            // Example: AddLink(v, "b", "a") and a later AddLink(v, "a", "b") both search for first
            // "a", second "b", so the second call returns the existing link.
            var existing = await collection.FindOneAsync(item => item.InstanceAId == first && item.InstanceBId == second);
            if (existing != null)
            {
                return existing.ToEntity();
            }

            var dto = new CategoryLink { InstanceAId = first, InstanceBId = second }.ToLiteDto();
            dto.ObjectId = (ObjectId)await collection.InsertAsync(dto);
            return dto.ToEntity();
        }

        /// <inheritdoc/>
        public async Task<bool> RemoveLink(string vaultId, string linkId)
        {
            var collection = await GetLinksCollection(vaultId);
            return await collection.DeleteAsync(new ObjectId(linkId));
        }

        /// <inheritdoc/>
        public async Task<int> RemoveLinksForInstance(string vaultId, string instanceId)
        {
            var collection = await GetLinksCollection(vaultId);
            // Matches either slot, because after ordering an instance can be stored as A or as B.
            return await collection.DeleteManyAsync(item => item.InstanceAId == instanceId || item.InstanceBId == instanceId);
        }

        /// <inheritdoc/>
        public async Task<bool> IsMigrationApplied(string vaultId, string migrationId)
        {
            var collection = await GetMigrationsCollection(vaultId);
            // A migration counts as applied when a document with its id exists; the timestamp is
            // not read.
            return await collection.FindByIdAsync(new BsonValue(migrationId)) != null;
        }

        /// <inheritdoc/>
        public async Task MarkMigrationApplied(string vaultId, string migrationId)
        {
            var collection = await GetMigrationsCollection(vaultId);
            var document = new BsonDocument
            {
                ["_id"] = migrationId,
                [AppliedAtField] = DateTime.UtcNow
            };
            // An upsert means marking the same migration twice overwrites its timestamp instead of
            // failing on a duplicate _id.
            await collection.UpsertAsync(document);
        }
    }
}
