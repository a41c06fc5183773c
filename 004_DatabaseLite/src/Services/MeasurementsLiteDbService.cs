using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.Categories.Filters;
using Jalsavo.DataVault.Entities.Business.CategorySettings;
using Jalsavo.DataVault.Entities.Business.Columns;
using Jalsavo.DataVault.Entities.Business.Files;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Templates;
using Jalsavo.DataVault.Entities.Business.Vaults;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.DataVault.Entities.Helpers;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Entities;
using Serilog;
using System.Linq.Expressions;

namespace Database.Lite.Services;

public partial class MeasurementsLiteDbService : IMeasurementsDbService
{
    // How many documents the category-update scripts touch per database
    // round-trip.
    private const int CategoryUpdateBatchSize = 256;

    private LiteDatabaseAsync database;

    private IMeasurementsFileStorageService fileStorageService;
    private bool _isDisposed;
    private readonly ConcurrentDictionary<string, Task> _indexPreparations = new();
    private readonly ConcurrentDictionary<string, Task<bool>> _sortIndexPreparations = new();
    private const int DeleteProgressStep = 100;
    private const int StorageChunkSize = 256;

    public MeasurementsLiteDbService(LiteDatabaseAsync database, IMeasurementsFileStorageService fileStorageService)
    {
        this.database = database;
        this.fileStorageService = fileStorageService;
    }

    public async Task<IReadOnlyCollection<string>> SetCategoryAssignment(string vaultId, IReadOnlyCollection<string> measurementIds, string categoryId, string metaFieldKey, string instanceId, string instanceName, ProvenancePerson? changedBy = null)
    {
        var idFieldKey = CategoryFields.IdFieldKey(categoryId);
        var touched = new List<string>();
        const int chunkSize = 250;

        // Ids are processed in chunks of 250, and each chunk is loaded, changed and written before
        // the next one starts.
        for (int start = 0; start < measurementIds.Count; start += chunkSize)
        {
            var chunk = measurementIds as IReadOnlyList<string> ?? measurementIds.ToList();
            var end = Math.Min(start + chunkSize, chunk.Count);

            // Keyed by ObjectId, so duplicate or aliased ids in the input update a measurement
            // only once. Ids that do not resolve are skipped and never appear in the returned
            // list.
            var byId = new Dictionary<string, CompactMeasurement>(capacity: end - start);
            for (int i = start; i < end; i++)
            {
                var r = await GetCompactMeasurementViaId(vaultId: vaultId, id: chunk[i]);
                if (r != null && !string.IsNullOrEmpty(r.ObjectId))
                    byId[r.ObjectId] = r;
            }

            foreach (var m in byId.Values)
            {
                ApplyCategoryView(m, categoryId, metaFieldKey, idFieldKey, instanceId, instanceName);
                await AppendProvenance(vaultId, m, CategoryProvenanceType.Add, changedBy);
            }
            // The returned list holds only measurements that were found and written, not every
            // input id.
            await UpdateCompactMeasurements(vaultId, byId.Values);
            touched.AddRange(byId.Keys);
        }

        return touched;
    }

    public async Task<int> CountCompactMeasurementsForInstance(string vaultId, string categoryId, string instanceId, string? bundleId = null)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var idFieldKey = CategoryFields.IdFieldKey(categoryId);
        var query = collection.Query().Where($"$.{idFieldKey} = @0", instanceId);
        if (bundleId is not null)
            query = query.Where("$.bundleId = @0", new ObjectId(bundleId));
        return await query.CountAsync();
    }

    public async Task<int> ClearCategoryInstanceAssignments(string vaultId, string categoryId, string metaFieldKey, string instanceId)
    {
        var compactCollection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var idFieldKey = CategoryFields.IdFieldKey(categoryId);
        var cleared = 0;

        // Each pass queries from the start again instead of paging. Removing idFieldKey takes a
        // document out of the filter, which guarantees the loop ends. The returned count covers
        // compact documents only, not the meta documents updated below.
        while (true)
        {
            var batch = await compactCollection.Query()
                .Where($"$.{idFieldKey} = @0", instanceId)
                .Limit(CategoryUpdateBatchSize).ToListAsync();
            if (batch.Count == 0)
                break;

            foreach (var document in batch)
            {
                document.Remove(metaFieldKey);
                document.Remove(idFieldKey);
                await compactCollection.UpdateAsync(document);
            }
            cleared += batch.Count;
        }

        var metaCollection = await GetMeasurementsMetaCollection(vaultId);
        var metaDocuments = await metaCollection.Query()
            .Where(item => item.CategoryAssignments != null)
            .ToListAsync();
        foreach (var document in metaDocuments)
        {
            if (document.CategoryAssignments is null)
                continue;
            if (!document.CategoryAssignments.TryGetValue(categoryId, out var assignedId) || assignedId != instanceId)
                continue;
            document.CategoryAssignments.Remove(categoryId);
            // Setting an empty map back to null keeps the document out of the CategoryAssignments
            // != null query.
            if (document.CategoryAssignments.Count == 0)
                document.CategoryAssignments = null;
            await metaCollection.UpdateAsync(document.ObjectId, document);
        }

        return cleared;
    }

    public async Task<List<string>> GetCategoryNamesWithoutId(string vaultId, string metaFieldKey, string idFieldKey)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var documents = await collection.Query()
            .Where($"$.{metaFieldKey} != null AND $.{idFieldKey} = null")
            .ToListAsync();
        // Values that are not strings, or are blank, are dropped. Duplicates collapse, so each
        // name is returned once.
        return documents
            .Select(document => document[metaFieldKey])
            .Where(value => value.IsString && !string.IsNullOrWhiteSpace(value.AsString))
            .Select(value => value.AsString!)
            .Distinct()
            .ToList();
    }

    public async Task<int> SetCategoryIdForName(string vaultId, string metaFieldKey, string idFieldKey, string name, string instanceId)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var stamped = 0;

        // Stamping idFieldKey takes a document out of the "= null" filter, so every pass sees only
        // unstamped documents and the loop ends.
        while (true)
        {
            var batch = await collection.Query()
                .Where($"$.{metaFieldKey} = @0 AND $.{idFieldKey} = null", name)
                .Limit(CategoryUpdateBatchSize).ToListAsync();
            if (batch.Count == 0)
                break;

            foreach (var document in batch)
            {
                document[idFieldKey] = instanceId;
                await collection.UpdateAsync(document);
            }
            stamped += batch.Count;
        }

        return stamped;
    }

    // Premise semantics, see CompactFieldMatch and BundleDefaultMatch: a
    // compact measurement matches the category if any premise matches it.
    // OR-of-ANDs over the generically named per-instance fields and the
    // bundle identifier, assembled into a LiteDB query with parameters.
    // Returns null when there are no matches at all.
    private static (string Where, BsonValue[] Parameters)? BuildCategoryMatchQuery(IReadOnlyCollection<CompactFieldMatch> matches, IReadOnlyCollection<BundleDefaultMatch> defaultMatches)
    {
        // Each parameter index is taken from parameters.Count before its value is added, keeping
        // placeholders and values aligned. For example, two field matches and one bundle default
        // give "$.a = @0 OR $.b = @1 OR ($.bundleId = @2 AND $.c = null)". A bundle default
        // matches measurements that have no value of their own for that field.
        List<string> terms = new();
        List<BsonValue> parameters = new();

        foreach (CompactFieldMatch match in matches)
        {
            terms.Add($"$.{match.FieldKey} = @{parameters.Count}");
            parameters.Add(match.Value);
        }

        foreach (BundleDefaultMatch defaults in defaultMatches)
        {
            terms.Add($"($.bundleId = @{parameters.Count} AND $.{defaults.FieldKey} = null)");
            parameters.Add(new ObjectId(defaults.BundleId));
        }

        // Null rather than an empty WHERE, so that callers can return nothing without querying.
        return terms.Count > 0 ? (string.Join(" OR ", terms), parameters.ToArray()) : null;
    }

    public async Task<int> CountCompactMeasurementsForCategory(string vaultId, IReadOnlyCollection<CompactFieldMatch> matches, IReadOnlyCollection<BundleDefaultMatch> defaultMatches, CancellationToken cancellationToken = default)
    {
        var matchQuery = BuildCategoryMatchQuery(matches, defaultMatches);
        if (matchQuery is null)
            return 0;

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        return await collection.Query().Where(matchQuery.Value.Where, matchQuery.Value.Parameters).CountAsync();
    }

    public async IAsyncEnumerable<CompactMeasurement> FindCompactMeasurementsForCategory(string vaultId, IReadOnlyCollection<CompactFieldMatch> matches, IReadOnlyCollection<BundleDefaultMatch> defaultMatches, int skip, int limit, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var matchQuery = BuildCategoryMatchQuery(matches, defaultMatches);
        if (matchQuery is null)
            yield break;

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var enumerator = collection
            .Query()
            .Where(matchQuery.Value.Where, matchQuery.Value.Parameters)
            .Skip(skip)
            .Limit(limit)
            .ToEnumerable().GetEnumerator();
        using (enumerator)
        {
            while (enumerator.MoveNext())
            {
                // Skip and Limit run in the database. Cancellation is checked once per yielded
                // document, so it takes effect between items.
                cancellationToken.ThrowIfCancellationRequested();
                yield return new CompactMeasurement(enumerator.Current);
            }
        }
    }

    public async Task<IReadOnlyCollection<string>> GetBundleIdsForCategory(string vaultId, IReadOnlyCollection<CompactFieldMatch> matches, IReadOnlyCollection<BundleDefaultMatch> defaultMatches, CancellationToken cancellationToken = default)
    {
        var matchQuery = BuildCategoryMatchQuery(matches, defaultMatches);
        if (matchQuery is null)
            return Array.Empty<string>();

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var documents = await collection.Query()
            .Where(matchQuery.Value.Where, matchQuery.Value.Parameters)
            .Select("{ b: $.bundleId }")
            .ToListAsync();
        // The set removes duplicates, since many measurements share a bundle. On cancellation the
        // ids gathered so far are returned rather than an exception being thrown.
        var bundleIds = new HashSet<string>();
        foreach (var document in documents)
        {
            if (cancellationToken.IsCancellationRequested)
                break;
            bundleIds.Add(document["b"].AsObjectId.ToString());
        }
        return bundleIds;
    }

    public async Task<int> RenameCategoryInstanceInCompactMeasurements(string vaultId, string categoryId, string metaFieldKey, string instanceId, string newName)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var idFieldKey = CategoryFields.IdFieldKey(categoryId);
        var renamed = 0;

        // Documents that already carry newName are excluded, so renamed ones drop out of the
        // filter and the loop ends. Calling this with the current name touches nothing and returns
        // 0.
        while (true)
        {
            var batch = await collection.Query()
                .Where($"$.{idFieldKey} = @0 AND $.{metaFieldKey} != @1", instanceId, newName)
                .Limit(CategoryUpdateBatchSize).ToListAsync();
            if (batch.Count == 0)
                break;

            foreach (var document in batch)
            {
                document[metaFieldKey] = newName;
                await collection.UpdateAsync(document);
            }
            renamed += batch.Count;
        }

        return renamed;
    }

    public Task<int> GetMeasurementsMetaCount(string vaultId, Expression<Func<MeasurementMeta, bool>>? predicate)
    {
        if (predicate != null)
        {
            var entityToDtoExpression = PredicateHelper.ConvertBooleanExpression<MeasurementMeta, MeasurementMetaLiteDto>(predicate);
            return database.GetCollection<MeasurementMetaLiteDto>($"mmeta_{vaultId}").CountAsync(entityToDtoExpression);
        }

        return database.GetCollection<MeasurementMetaLiteDto>($"mmeta_{vaultId}").CountAsync();
    }

    public Task<int> GetMeasurementsCount(string vaultId, Expression<Func<MeasurementComponent, bool>>? predicate)
    {
        if (predicate != null)
        {
            var entityToDtoExpression = PredicateHelper.ConvertBooleanExpression<MeasurementComponent, MeasurementComponentLiteDto>(predicate);
            return database.GetCollection<MeasurementComponentLiteDto>($"measurements_{vaultId}").CountAsync(entityToDtoExpression);
        }

        return database.GetCollection<MeasurementComponentLiteDto>($"measurements_{vaultId}").CountAsync();
    }

    private async Task<ILiteCollectionAsync<MeasurementMetaLiteDto>> GetMeasurementsMetaCollection(string vaultId)
    {
        var collection = database.GetCollection<MeasurementMetaLiteDto>($"mmeta_{vaultId}");
        await PrepareIndexesOnce($"mmeta_{vaultId}", async () =>
        {
            // The true flag makes these indexes unique, so inserting a second meta document with
            // the same MeasurementIdentifier or SourceIdentifier fails.
            await collection.EnsureIndexAsync(item => item.MeasurementIdentifier, true);
            await collection.EnsureIndexAsync(item => item.SourceIdentifier, true);
            await collection.EnsureIndexAsync(item => item.Project);
            await collection.EnsureIndexAsync(item => item.Batch);
        });
        return collection;
    }

    private async Task<ILiteCollectionAsync<MeasurementComponentLiteDto>> GetMeasurementsCollection(string vaultId)
    {
        var collection = database.GetCollection<MeasurementComponentLiteDto>($"measurements_{vaultId}");
        await PrepareIndexesOnce($"measurements_{vaultId}", async () =>
        {
            await collection.EnsureIndexAsync(item => item.SourceIdentifier, true);
            await collection.EnsureIndexAsync(item => item.SourceTimestamp);
        });
        return collection;
    }

    /// <summary>
    /// The task is stored per collection name, so index creation starts once per service instance
    /// and later callers await that same stored task, including one that ended with an exception.
    /// ConcurrentDictionary.GetOrAdd may still run the factory more than once under a race, and
    /// EnsureIndexAsync tolerates that.
    /// </summary>
    private Task PrepareIndexesOnce(string collectionKey, Func<Task> createIndexes)
    {
        return _indexPreparations.GetOrAdd(collectionKey, _ => createIndexes());
    }

    /// <summary>
    /// Keeps only letters and digits and caps the result at 26 characters, so a name is at most 30
    /// characters long. For example, "temp-01 °C" becomes "idx_temp01C". Two metrics that differ
    /// only in punctuation, or only after the 26th kept character, produce the same name.
    /// </summary>
    private static string SortIndexName(string metricId)
    {
        var fragment = new string(metricId.Where(char.IsLetterOrDigit).ToArray());
        return "idx_" + (fragment.Length > 26 ? fragment[..26] : fragment);
    }

    /// <summary>
    /// An index with this name but a different expression is dropped and rebuilt. The expressions
    /// are compared ordinally, so any textual difference counts as different.
    /// </summary>
    private static async Task EnsureSortIndex(ILiteCollectionAsync<BsonDocument> collection, string indexName, string expression)
    {
        if (await collection.IndexExistsAsync(indexName))
        {
            var creationOptions = await collection.GetIndexCreationOptionsAsync(indexName);
            if (string.Equals(creationOptions?.Expression, expression, StringComparison.Ordinal))
                return;
            await collection.DropIndexAsync(indexName);
        }
        await collection.EnsureIndexAsync(indexName, expression, false);
    }

    /// <summary>
    /// Unlike PrepareIndexesOnce, failures become a cached false rather than an exception. A key
    /// that failed is never retried for the life of this instance.
    /// </summary>
    private Task<bool> TryPrepareSortIndex(string indexKey, Func<Task> createIndex)
    {
        return _sortIndexPreparations.GetOrAdd(indexKey, async _ =>
        {
            try
            {
                await createIndex();
                return true;
            }
            catch (Exception exception)
            {
                // Secondary indexes are an optimization; a name or limit
                // rejected by the engine must not break measurement ingest.
                Log.Error(exception, "Creating a database index failed.");
                return false;
            }
        });
    }

    /// <summary>
    /// ObjectId.Parse is only attempted on exactly 24 hex characters. Anything else goes straight
    /// to the name and identifier lookups.
    /// </summary>
    private static bool IsObjectId(string? id)
    {
        return id != null && id.Length == 24 && id.All(Uri.IsHexDigit);
    }

    private async Task<ILiteCollectionAsync<MeasurementBundleLiteDto>> GetMeasurementBundlesCollection(string vaultId)
    {
        return database.GetCollection<MeasurementBundleLiteDto>($"measurement_bundles_{vaultId}");
    }

    private async Task<ILiteCollectionAsync<BsonDocument>> GetCompactMeasurementsCollectionAsBson(string vaultId)
    {
        var collectionName = $"compact_measurements_{vaultId}";
        // Documents inserted without an _id get an ObjectId, which the bundleId and ObjectId
        // handling elsewhere relies on.
        var collection = database.GetCollection(collectionName, BsonAutoId.ObjectId);
        await PrepareIndexesOnce(collectionName, async () =>
        {
            await collection.EnsureIndexAsync("bundleId");
        });

        return collection;
    }

    private ILiteCollectionAsync<VaultLiteDto> GetVaultsCollection()
    {
        return database.GetCollection<VaultLiteDto>("vaults");
    }

    public async Task Connect()
    {
        IsConnected = true;
    }

    /// <summary>
    /// The _isDisposed guard ensures the database is disposed at most once. After that, Connect
    /// only sets the flag again and leaves the database disposed.
    /// </summary>
    public Task Disconnect()
    {
        if (!IsConnected)
            return Task.CompletedTask;

        IsConnected = false;

        if (_isDisposed == false)
        {
            _isDisposed = true;
            database.Dispose();
        }
        return Task.CompletedTask;
    }

    public bool IsConnected { get; private set; }

    public async Task<Vault> CreateVault(Vault vault)
    {
        var vaultsCollection = GetVaultsCollection();
        var dto = vault.ToGenericDto();
        var dtoDb = new VaultLiteDto(dto) { Owner = vault.Owner };
        // InsertAsync returns the generated id, which is written back so the returned entity
        // carries it.
        dtoDb.ObjectId = (ObjectId)await vaultsCollection.InsertAsync(dtoDb);
        dto.Apply(dtoDb);
        return dto.ToEntity();
    }

    public async Task<Vault?> GetVault(string ownerId, string vaultId)
    {
        var vaultsCollection = GetVaultsCollection();
        VaultLiteDto? vaultLiteDto = null;

        // Lookup order is ObjectId, then Name, then Identifier, and the first hit wins. Every step
        // is scoped to ownerId, so another owner's vault is never returned.
        if (IsObjectId(vaultId))
            vaultLiteDto = await vaultsCollection.FindOneAsync(predicate => predicate.ObjectId == ObjectId.Parse(vaultId) && predicate.Owner == ownerId);

        if (vaultLiteDto == null)
            vaultLiteDto = await vaultsCollection.FindOneAsync(predicate => predicate.Name == vaultId && predicate.Owner == ownerId);

        if (vaultLiteDto == null)
            vaultLiteDto = await vaultsCollection.FindOneAsync(predicate => predicate.Identifier == vaultId && predicate.Owner == ownerId);

        if (vaultLiteDto == null)
            return null;

        var vaultGenericDto = (new VaultGenericDto() { Owner = ownerId }).Apply(vaultLiteDto);
        return vaultGenericDto.ToEntity();
    }

    public async Task<Vault?> SearchVaultByName(string ownerId, string vaultName)
    {
        var collection = GetVaultsCollection();
        var vaultLiteDto = await collection.FindOneAsync(predicate => predicate.Name == vaultName && predicate.Owner == ownerId);
        if (vaultLiteDto == null)
            return null;

        var genericEntity = (new VaultGenericDto() { Owner = ownerId }).Apply(vaultLiteDto);
        return genericEntity.ToEntity();
    }

    public async Task<List<Vault>> GetVaults(string ownerId)
    {
        var vaultsCollection = GetVaultsCollection();
        // Null entries are filtered out before mapping, and an owner with no vaults gets an empty
        // list.
        using var vaultsEnumerator = (await vaultsCollection.Query().Where(predicate => predicate.Owner == ownerId).ToListAsync()).Where(dto => dto != null).GetEnumerator();
        List<Vault> vaults = [];
        while (vaultsEnumerator.MoveNext())
        {
            VaultLiteDto vaultLiteDto = vaultsEnumerator.Current;
            var vaultGenericDto = new VaultGenericDto { Owner = ownerId }.Apply(vaultLiteDto);
            vaults.Add(vaultGenericDto.ToEntity());
        }
        return vaults;
    }
}
