/*
 * Stores and queries per-vault measurement data in a LiteDB database. The collection names are
 * built from the vault id: full measurement components, their meta records, bundles, and compact
 * rows kept as raw BSON, plus one `vaults` collection shared by all vaults. On write, binary file
 * payloads are moved out of the documents into the injected file storage service, and on read they
 * are loaded back in; deletions and updates gather the file ids they drop so blobs that nothing
 * else references can be purged. Collection accessors create their indexes once per service
 * instance through a dictionary of tasks, and sort indexes on compact rows are created lazily per
 * metric. Filters, category premises and sort keys are turned into LiteDB string expressions with
 * numbered parameters, while orphan scanning walks compact rows, then components, then record
 * collections, then the file store.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Vaults;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.DataVault.Entities.Helpers;
using Jalsavo.Vault.Database;
using Serilog;
using System.Linq.Expressions;
using Database.Lite.Converters;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Tuples;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Base.Helpers;
using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.Vault.Database.Exceptions;
using CompactRow = Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement;
using CompactValueKind = Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactFieldValueType;
using DistinctColumnValues = Jalsavo.DataVault.Entities.Business.CompactMeasurement.DistinctFieldValues;
using LiteDB.Engine;
using Jalsavo.DataVault.Entities.Business;
using Jalsavo.Vault.Database.Contracts;

namespace Database.Lite.Services;

public partial class MeasurementsLiteDbService : IMeasurementsDbService
{
    // How many documents the category-update scripts touch per database
    // round-trip.
    private const int CategoryUpdateBatchSize = 256;

    /// <summary>
    /// The async LiteDB handle that every operation uses; Disconnect disposes it, and nothing in
    /// this class reopens it.
    /// </summary>
    private LiteDatabaseAsync database;

    /// <summary>
    /// Receives the bytes that StoreFiles strips out of components, and supplies them again in
    /// LoadFiles, size lookups and orphan cleanup.
    /// </summary>
    private IMeasurementsFileStorageService fileStorageService;
    /// <summary>
    /// Set once by Disconnect when it disposes the database; after that, Connect throws
    /// ObjectDisposedException.
    /// </summary>
    private bool _isDisposed;
    /// <summary>
    /// Maps a collection name to the task that creates its indexes, so index setup runs once per
    /// collection for this instance; a task that ended with an exception stays in the map, and
    /// later awaits rethrow that exception.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _indexPreparations = new();
    /// <summary>
    /// Maps a "compact_measurements_{vaultId}#{metricId}" key to whether its sort index was
    /// created; a false result is cached as well, so a rejected index is not attempted again by
    /// this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<bool>> _sortIndexPreparations = new();
    /// <summary>
    /// DeleteMeasurementBundle reports progress after every 100 deletions and after the last one.
    /// </summary>
    private const int DeleteProgressStep = 100;
    private const int StorageChunkSize = 256;

    public MeasurementsLiteDbService(LiteDatabaseAsync database, IMeasurementsFileStorageService fileStorageService)
    {
        // The database is injected rather than opened here, so Connect has nothing to open and
        // Disconnect owns only its disposal.
        this.database = database;
        this.fileStorageService = fileStorageService;
    }

    public async Task<int> CountCompactMeasurementsForInstance(string vaultId, string categoryId, string instanceId, string? bundleId = null)
    {
        // Fetching the collection through this accessor also triggers the one-time bundleId index
        // creation.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var idFieldKey = CategoryFields.IdFieldKey(categoryId);
        // The field key goes into the expression text, while the instance id is passed as
        // parameter @0, so the value never needs quoting.
        var query = collection.Query().Where($"$.{idFieldKey} = @0", instanceId);
        if (bundleId is not null)
            query = query.Where("$.bundleId = @0", new ObjectId(bundleId));
        return await query.CountAsync();
    }

    public async Task<int> ClearCategoryInstanceAssignments(string vaultId, string categoryId, string metaFieldKey, string instanceId)
    {
        // Clears the category from compact rows in batches and then from meta records. The count
        // returned covers only the compact rows.
        var compactCollection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var idFieldKey = CategoryFields.IdFieldKey(categoryId);
        var cleared = 0;

        // The loop needs no offset, because each updated row loses the id field and so drops out
        // of the query. For example, 600 matching rows are read as 256, 256 and 88, then an empty
        // batch ends the loop with cleared = 600.
        while (true)
        {
            var batch = await compactCollection.Query()
                .Where($"$.{idFieldKey} = @0", instanceId)
                .Limit(CategoryUpdateBatchSize).ToListAsync();
            if (batch.Count == 0)
                break;

            foreach (var document in batch)
            {
                // Both the display name and the id field are removed, so the row shows neither a
                // stale name nor a link to the removed instance.
                document.Remove(metaFieldKey);
                document.Remove(idFieldKey);
                await compactCollection.UpdateAsync(document);
            }
            cleared += batch.Count;
        }

        var metaCollection = await GetMeasurementsMetaCollection(vaultId);
        // Every meta record with any assignment is loaded into memory; the match on this category
        // and instance happens in the loop below.
        var metaDocuments = await metaCollection.Query()
            .Where(item => item.CategoryAssignments != null)
            .ToListAsync();
        foreach (var document in metaDocuments)
        {
            if (document.CategoryAssignments is null)
                continue;
            // Records assigned to a different instance of the same category are left untouched.
            if (!document.CategoryAssignments.TryGetValue(categoryId, out var assignedId) || assignedId != instanceId)
                continue;
            document.CategoryAssignments.Remove(categoryId);
            // An emptied map is stored as null, which keeps "no assignments" in the same form that
            // the query above excludes.
            if (document.CategoryAssignments.Count == 0)
                document.CategoryAssignments = null;
            await metaCollection.UpdateAsync(document.ObjectId, document);
        }

        return cleared;
    }

    public async Task<List<string>> GetCategoryNamesWithoutId(string vaultId, string metaFieldKey, string idFieldKey)
    {
        // Returns the distinct category names present on rows that have a name but no instance id
        // yet, which is the input for SetCategoryIdForName.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var documents = await collection.Query()
            .Where($"$.{metaFieldKey} != null AND $.{idFieldKey} = null")
            .ToListAsync();
        return documents
            .Select(document => document[metaFieldKey])
            .Where(value => value.IsString && !string.IsNullOrWhiteSpace(value.AsString))
            .Select(value => value.AsString!)
            .Distinct()
            .ToList();
    }

    public async Task<int> SetCategoryIdForName(string vaultId, string metaFieldKey, string idFieldKey, string name, string instanceId)
    {
        // Stamps instanceId on every row whose name equals `name` and that has no id yet, and
        // returns how many rows were stamped.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var stamped = 0;

        // Each stamped row no longer satisfies "id = null", so querying again from the start finds
        // the next unstamped rows. For example, 300 rows give batches of 256 and 44, and the
        // method returns 300.
        while (true)
        {
            var batch = await collection.Query()
                .Where($"$.{metaFieldKey} = @0 AND $.{idFieldKey} = null", name)
                .Limit(CategoryUpdateBatchSize).ToListAsync();
            if (batch.Count == 0)
                break;

            foreach (var document in batch)
            {
                // Only the id field is written; the name the row already carries is left as it is.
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
        // Terms and parameters are built side by side, and each placeholder number is the
        // parameter count before the append, so @n always refers to parameters[n]. For example,
        // two field matches and one bundle default produce "$.a = @0 OR $.b = @1 OR ($.bundleId =
        // @2 AND $.c = null)" with three parameters.
        List<string> terms = new();
        List<BsonValue> parameters = new();

        foreach (CompactFieldMatch match in matches)
        {
            terms.Add($"$.{match.FieldKey} = @{parameters.Count}");
            parameters.Add(match.Value);
        }

        foreach (BundleDefaultMatch defaults in defaultMatches)
        {
            // A bundle default matches rows of that bundle that have no value of their own for the
            // field; the bundle id is converted to ObjectId because that is how rows store it.
            terms.Add($"($.bundleId = @{parameters.Count} AND $.{defaults.FieldKey} = null)");
            parameters.Add(new ObjectId(defaults.BundleId));
        }

        // With no premises the method returns null, and callers then return zero or an empty
        // result instead of running a query with an empty filter.
        return terms.Count > 0 ? (string.Join(" OR ", terms), parameters.ToArray()) : null;
    }

    public async Task<int> CountCompactMeasurementsForCategory(string vaultId, IReadOnlyCollection<CompactFieldMatch> matches, IReadOnlyCollection<BundleDefaultMatch> defaultMatches, CancellationToken cancellationToken = default)
    {
        // With no premises the method returns 0 without opening the collection.
        var matchQuery = BuildCategoryMatchQuery(matches, defaultMatches);
        if (matchQuery is null)
            return 0;

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        return await collection.Query().Where(matchQuery.Value.Where, matchQuery.Value.Parameters).CountAsync();
    }

    public async IAsyncEnumerable<CompactMeasurement> FindCompactMeasurementsForCategory(string vaultId, IReadOnlyCollection<CompactFieldMatch> matches, IReadOnlyCollection<BundleDefaultMatch> defaultMatches, int skip, int limit, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Streams one page, set by skip and limit, of the rows matching any premise; no ordering
        // is applied to the query.
        var matchQuery = BuildCategoryMatchQuery(matches, defaultMatches);
        if (matchQuery is null)
            yield break;

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        // ToEnumerable yields documents through a synchronous enumerator; the using block disposes
        // it when the consumer stops early or when cancellation throws.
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
                // Cancellation is checked before each row is converted and throws
                // OperationCanceledException, unlike the other scans here, which stop quietly.
                cancellationToken.ThrowIfCancellationRequested();
                yield return CompactMeasurementConverter.Convert(enumerator.Current, cancellationToken);
            }
        }
    }

    public async Task<IReadOnlyCollection<string>> GetBundleIdsForCategory(string vaultId, IReadOnlyCollection<CompactFieldMatch> matches, IReadOnlyCollection<BundleDefaultMatch> defaultMatches, CancellationToken cancellationToken = default)
    {
        // Returns the set of bundles holding at least one matching row; with no premises the
        // result is empty and no query runs.
        var matchQuery = BuildCategoryMatchQuery(matches, defaultMatches);
        if (matchQuery is null)
            return Array.Empty<string>();

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var documents = await collection.Query()
            .Where(matchQuery.Value.Where, matchQuery.Value.Parameters)
            .Select("{ b: $.bundleId }")
            .ToListAsync();
        var bundleIds = new HashSet<string>();
        foreach (var document in documents)
        {
            // On cancellation, the ids collected so far are returned instead of an exception being
            // thrown.
            if (cancellationToken.IsCancellationRequested)
                break;
            bundleIds.Add(document["b"].AsObjectId.ToString());
        }
        return bundleIds;
    }

    public async Task<int> RenameCategoryInstanceInCompactMeasurements(string vaultId, string categoryId, string metaFieldKey, string instanceId, string newName)
    {
        // Updates the stored display name on every row linked to the instance, and returns the
        // number of rows changed.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var idFieldKey = CategoryFields.IdFieldKey(categoryId);
        var renamed = 0;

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
        // The entity predicate is rewritten into one over the stored DTO type, so the count runs
        // inside the database. The collection is used directly, without the index preparation done
        // by the accessor.
        if (predicate != null)
        {
            var entityToDtoExpression = PredicateHelper.ConvertBooleanExpression<MeasurementMeta, MeasurementMetaLiteDto>(predicate);
            return database.GetCollection<MeasurementMetaLiteDto>($"mmeta_{vaultId}").CountAsync(entityToDtoExpression);
        }

        return database.GetCollection<MeasurementMetaLiteDto>($"mmeta_{vaultId}").CountAsync();
    }

    public Task<int> GetMeasurementsCount(string vaultId, Expression<Func<MeasurementComponent, bool>>? predicate)
    {
        // Same translation for component predicates; without a predicate, every component of the
        // vault is counted.
        if (predicate != null)
        {
            var entityToDtoExpression = PredicateHelper.ConvertBooleanExpression<MeasurementComponent, MeasurementComponentLiteDto>(predicate);
            return database.GetCollection<MeasurementComponentLiteDto>($"measurements_{vaultId}").CountAsync(entityToDtoExpression);
        }

        return database.GetCollection<MeasurementComponentLiteDto>($"measurements_{vaultId}").CountAsync();
    }

    private async Task<ILiteCollectionAsync<MeasurementMetaLiteDto>> GetMeasurementsMetaCollection(string vaultId)
    {
        // MeasurementIdentifier and SourceIdentifier get unique indexes, so inserting a second
        // meta with the same value for either fails; Project and Batch are indexed for lookups
        // only.
        var collection = database.GetCollection<MeasurementMetaLiteDto>($"mmeta_{vaultId}");
        await PrepareIndexesOnce($"mmeta_{vaultId}", async () =>
        {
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
            // SourceIdentifier is unique here too, so two components with the same source
            // identifier cannot both be stored.
            await collection.EnsureIndexAsync(item => item.SourceIdentifier, true);
            await collection.EnsureIndexAsync(item => item.SourceTimestamp);
        });
        return collection;
    }

    private Task PrepareIndexesOnce(string collectionKey, Func<Task> createIndexes)
    {
        // Every caller for a collection awaits the same stored task. Under a race,
        // ConcurrentDictionary may run the factory more than once, but only one task is kept.
        return _indexPreparations.GetOrAdd(collectionKey, _ => createIndexes());
    }

    private static string SortIndexName(string metricId)
    {
        // Keeps only letters and digits, truncated to 26, so the name is at most 30 characters
        // with the prefix. For example, "temp.max[0]" becomes "idx_tempmax0".
        var fragment = new string(metricId.Where(char.IsLetterOrDigit).ToArray());
        return "idx_" + (fragment.Length > 26 ? fragment[..26] : fragment);
    }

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

    private Task<bool> TryPrepareSortIndex(string indexKey, Func<Task> createIndex)
    {
        // The outcome is cached per key, so each vault and metric pair attempts creation once; on
        // failure, callers query without sorting.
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

    private static bool IsObjectId(string? id)
    {
        // A 24-character hex string is the text form of a 12-byte ObjectId; Uri.IsHexDigit accepts
        // upper- and lowercase digits. Checking first lets callers return null instead of calling
        // the ObjectId constructor on arbitrary text.
        return id != null && id.Length == 24 && id.All(Uri.IsHexDigit);
    }

    private async Task<ILiteCollectionAsync<MeasurementBundleLiteDto>> GetMeasurementBundlesCollection(string vaultId)
    {
        // Bundles use typed DTOs, and no indexes are prepared for this collection.
        return database.GetCollection<MeasurementBundleLiteDto>($"measurement_bundles_{vaultId}");
    }

    private async Task<ILiteCollectionAsync<BsonDocument>> GetCompactMeasurementsCollectionAsBson(string vaultId)
    {
        var collectionName = $"compact_measurements_{vaultId}";
        // Compact rows are handled as raw BsonDocuments with ObjectId auto ids, because their
        // field set varies per bundle.
        var collection = database.GetCollection(collectionName, BsonAutoId.ObjectId);
        await PrepareIndexesOnce(collectionName, async () =>
        {
            // Bundle-scoped queries here filter on bundleId, which is why this is the one index
            // prepared for the collection.
            await collection.EnsureIndexAsync("bundleId");
        });

        return collection;
    }

    private ILiteCollectionAsync<VaultLiteDto> GetVaultsCollection()
    {
        // One collection holds the vaults of every owner; the queries below keep owners apart with
        // their Owner predicates.
        return database.GetCollection<VaultLiteDto>("vaults");
    }

    public async Task Connect()
    {
        // Connecting only sets the flag, because the database handle is already open when it is
        // injected.
        if (_isDisposed)
            throw new ObjectDisposedException(nameof(MeasurementsLiteDbService));
        IsConnected = true;
    }

    /// <summary>
    /// The _isDisposed guard ensures the database is disposed at most once. After that, Connect
    /// throws, because the injected database cannot be reopened here.
    /// </summary>
    public Task Disconnect()
    {
        // A service that was never connected returns here without disposing the database.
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
        // The generated ObjectId is written back to the DTO before mapping, so the returned vault
        // carries its new id.
        dtoDb.ObjectId = (ObjectId)await vaultsCollection.InsertAsync(dtoDb);
        dto.Apply(dtoDb);
        return dto.ToEntity();
    }

    public async Task<Vault?> GetVault(string ownerId, string vaultId)
    {
        var vaultsCollection = GetVaultsCollection();
        VaultLiteDto? vaultLiteDto = null;

        // The lookup tries the object id, then the name, then the identifier, each limited to the
        // owner. For example, "Lab A" skips the id step and matches by name; a name made of 24 hex
        // digits would match as an id first.
        if (IsObjectId(vaultId))
            vaultLiteDto = await vaultsCollection.FindOneAsync(predicate => predicate.ObjectId == new ObjectId(vaultId) && predicate.Owner == ownerId);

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
        // Matches by exact name only, unlike GetVault, which also tries the id and the identifier.
        var vaultLiteDto = await collection.FindOneAsync(predicate => predicate.Name == vaultName && predicate.Owner == ownerId);
        if (vaultLiteDto == null)
            return null;

        var genericEntity = (new VaultGenericDto() { Owner = ownerId }).Apply(vaultLiteDto);
        return genericEntity.ToEntity();
    }

    public async Task<List<Vault>> GetVaults(string ownerId)
    {
        var vaultsCollection = GetVaultsCollection();
        // All of the owner's vaults are loaded before mapping, and null entries are skipped.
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

    public async Task<MeasurementComponentMetaTuple> AddMeasurement(
        string vaultId,
        MeasurementComponent measurementComponent,
        MeasurementMeta? measurementMeta = null)
    {
        // Both accessors run first so the unique indexes exist before the inserts below.
        var measurements = await GetMeasurementsCollection(vaultId);
        var measurementsMeta = await GetMeasurementsMetaCollection(vaultId);

        var measurementGenericDto = measurementComponent.ToGenericDto();
        // StoreFiles rewrites the generic DTO's children in place, so the component stored next
        // holds file references instead of bytes.
        await StoreFiles(vaultId, measurementGenericDto);

        // Timestamp is set to the current UTC time on insert, whatever value the incoming
        // component had.
        var measurementLiteDto = new MeasurementComponentLiteDto(measurementGenericDto)
        {
            Type = measurementGenericDto.Type,
            Timestamp = DateTimeOffset.UtcNow,
        };
        measurementLiteDto.ObjectId = (ObjectId)await measurements.InsertAsync(measurementLiteDto);

        // Meta
        var measurementEntity = measurementLiteDto.ToGenericDto().ToEntity();
        // A meta passed in by the caller is modified in place: its type, timestamps and source
        // identifier are overwritten from the stored component, and its tags are normalized.
        var measurementMetaToInsert = measurementMeta ?? new MeasurementMeta() { MeasurementIdentifier = null };
        measurementMetaToInsert.MeasurementType = measurementEntity.Type;
        measurementMetaToInsert.Timestamp = measurementEntity.Timestamp;
        measurementMetaToInsert.SourceIdentifier = measurementEntity.SourceIdentifier;
        measurementMetaToInsert.SourceTimestamp = measurementEntity.SourceTimestamp;
        // Tags are lowercased and then stripped of everything except a to z and hyphens. For
        // example, "Run #2-B" becomes "run-b"; a tag made only of removed characters becomes an
        // empty string.
        measurementMetaToInsert.Tags = measurementMetaToInsert.Tags?.Select(tag => TagAlienCharactersRegex().Replace(tag.ToLower(), string.Empty)).ToArray();
        var measurementMetaToInsertGeneric = measurementMetaToInsert.ToGenericDto();
        var measurementMetaToInsertLite = new MeasurementMetaLiteDto(measurementMetaToInsertGeneric)
        {
            MeasurementIdentifier = measurementLiteDto.Identifier,
        };
        measurementMetaToInsertLite.ObjectId = (ObjectId)await measurementsMeta.InsertAsync(measurementMetaToInsertLite);
        // Applying the stored DTO copies the new ObjectId back, so the returned meta carries its
        // id.
        measurementMetaToInsertGeneric.Apply(measurementMetaToInsertLite);

        return new MeasurementComponentMetaTuple()
        {
            Meta = measurementMetaToInsertGeneric.ToEntity(),
            Component = measurementEntity,
        };
    }

    public async Task<byte[]?> LoadFile(string vaultId, string fileIdentifier)
    {
        return await fileStorageService.LoadFile(vaultId, fileIdentifier);
    }

    // Deletes the on-disk blobs for candidate file ids that are no longer referenced by ANY remaining
    // component in the vault (a file may be shared). Scans the components in pages.
    private async Task PurgeUnreferencedFiles(string vaultId, HashSet<string?> candidates)
    {
        // Callers remove or replace the owning document before calling this, so its old references
        // no longer count as uses.
        if (candidates.Count == 0)
        {
            return;
        }

        // Uses the raw BSON view of the components collection, which skips the index preparation
        // of the typed accessor.
        var componentsCollection = GetMeasurementsCollectionAsBson(vaultId);
        var stillReferenced = new HashSet<string?>();
        const int pageSize = 256;
        var offset = 0;

        // The scan stops early once every candidate has been seen in use, because no candidate can
        // then be deleted; otherwise it pages through the whole collection.
        while (stillReferenced.Count < candidates.Count)
        {
            // This method deletes nothing while it pages, so moving the offset forward by the page
            // size does not skip documents.
            var page = await componentsCollection.Query().Offset(offset).Limit(pageSize).ToListAsync();
            if (page.Count == 0)
            {
                break;
            }

            foreach (var document in page)
            {
                var referencedIds = new HashSet<string?>();
                // Each document is deserialized to a component DTO to read its file references,
                // and only ids that are candidates are kept.
                CollectComponentFileIds(document, referencedIds);
                stillReferenced.UnionWith(referencedIds.Where(candidates.Contains));
            }

            offset += pageSize;
        }

        foreach (var fileIdentifier in candidates)
        {
            if (!stillReferenced.Contains(fileIdentifier))
            {
                await fileStorageService.DeleteFile(vaultId, fileIdentifier);
            }
        }
    }

    public async Task<MeasurementMeta?> GetMeasurementMeta(string vaultId, string measurementId)
    {
        var collection = await GetMeasurementsMetaCollection(vaultId);
        // Uses the unique MeasurementIdentifier index; returns null when no meta exists, whereas
        // GetMeasurementMetaById throws.
        var metaLiteDto = await collection.FindOneAsync(predicate => predicate.MeasurementIdentifier == measurementId);
        if (metaLiteDto == null)
        {
            return null;
        }

        var meta = new MeasurementMetaGenericDto()
        {
            MeasurementIdentifier = metaLiteDto.MeasurementIdentifier,
        };
        meta.Apply(metaLiteDto);

        return meta.ToEntity();
    }

    public async Task<MeasurementMeta?> GetMeasurementMetaBySourceIdentifier(string vaultId, string sourceIdentifier)
    {
        var collection = await GetMeasurementsMetaCollection(vaultId);
        // SourceIdentifier is unique in the meta collection, so at most one record matches.
        var metaLiteDto = await collection.FindOneAsync(predicate => predicate.SourceIdentifier == sourceIdentifier);
        if (metaLiteDto == null)
        {
            return null;
        }

        var meta = new MeasurementMetaGenericDto
        {
            MeasurementIdentifier = metaLiteDto.MeasurementIdentifier,
        };
        meta.Apply(metaLiteDto);
        return meta.ToEntity();
    }

    public async Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles(string vaultId)
    {
        var collection = await GetMeasurementBundlesCollection(vaultId);
        // The most recently accessed bundles come first.
        var bundles = await collection.Query().OrderByDescending(element => element.LastAccessed).ToListAsync();

        return bundles?.Select(dto => dto.ToEntity()) ?? Array.Empty<MeasurementBundle>();
    }

    public async Task<MeasurementBundle?> GetMeasurementBundle(string vaultId, string id)
    {
        // A malformed id returns null instead of reaching the ObjectId constructor.
        if (!IsObjectId(id))
        {
            return null;
        }

        var collection = await GetMeasurementBundlesCollection(vaultId);
        var dto = await collection.FindByIdAsync(new ObjectId(id));

        return dto?.ToEntity();
    }

    public Task<bool> DeleteMeasurementBundle(string vaultId, string id) =>
        DeleteMeasurementBundle(vaultId, id, progress: null);

    public async Task<bool> DeleteMeasurementBundle(string vaultId, string id, IProgress<(int done, int total)>? progress)
    {
        // Deletion order: the full measurement and meta for each compact row id, then all compact
        // rows of the bundle, then the bundle itself. The result is true only if the bundle
        // document existed.
        var measurementIds = await GetCompactMeasurementIds(vaultId, id);
        progress?.Report((0, measurementIds.Count));
        for (var index = 0; index < measurementIds.Count; index++)
        {
            await DeleteMeasurement(vaultId, measurementIds[index]);
            // For 250 rows, progress is reported as (0,250), (100,250), (200,250) and (250,250).
            if ((index + 1) % DeleteProgressStep == 0 || index + 1 == measurementIds.Count)
            {
                progress?.Report((index + 1, measurementIds.Count));
            }
        }

        // Compact rows are removed after their measurements, because their ids were needed to find
        // those measurements.
        await DeleteCompactMeasurementsByBundle(vaultId, id);

        var collection = await GetMeasurementBundlesCollection(vaultId);
        var result = await collection.DeleteAsync(new ObjectId(id));

        return result;
    }

    public async Task UpdateMeasurementBundle(string vaultId, MeasurementBundle bundle)
    {
        var collection = await GetMeasurementBundlesCollection(vaultId);
        var dto = bundle.ToLiteDto();
        await collection.UpdateAsync(dto);
    }

    public async Task AddMeasurementBundle(string vaultId, MeasurementBundle bundle)
    {
        var collection = await GetMeasurementBundlesCollection(vaultId);
        var dto = bundle.ToLiteDto();
        await collection.InsertAsync(dto);
    }

    public async Task<bool> AddCompactMeasurement(string vaultId, CompactMeasurement measurement)
    {
        // Returns true after every completed insert; a failed insert throws instead of returning
        // false.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var document = CompactMeasurementConverter.ConvertToBson(measurement);
        await collection.InsertAsync(document);
        return true;
    }

    public async Task AddCompactMeasurements(string vaultId, IReadOnlyCollection<CompactMeasurement> measurements)
    {
        // An empty list returns before the collection is fetched, so no index preparation runs.
        if (measurements.Count == 0)
        {
            return;
        }

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var documents = measurements.Select(CompactMeasurementConverter.ConvertToBson).ToList();
        // All rows go in with one bulk insert rather than one insert per row.
        await collection.InsertBulkAsync(documents);
    }

    public async Task<List<string>> GetCompactMeasurementIds(string vaultId, string bundleId)
    {
        // Returns every row id of the bundle as 24-character hex strings, projecting only _id.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var bundleObjectId = new ObjectId(bundleId);
        var documents = await collection.Query()
            .Where("$.bundleId = @0", new BsonValue[] { bundleObjectId })
            .Select("{ id: $._id }")
            .ToListAsync();

        return documents.Select(document => document["id"].AsObjectId.ToString()).ToList();
    }

    public async Task<int> DeleteCompactMeasurements(string vaultId, IReadOnlyCollection<string> identifiers)
    {
        if (identifiers.Count == 0)
        {
            return 0;
        }

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var deleted = 0;
        // Ids are deleted one at a time, and only those that existed are counted. For example,
        // three ids with one unknown return 2.
        foreach (var identifier in identifiers)
        {
            if (await collection.DeleteAsync(new ObjectId(identifier)))
            {
                deleted++;
            }
        }

        return deleted;
    }

    public async Task UpsertOrMoveCompactMeasurement(string vaultId, CompactMeasurement measurement)
    {
        // Replaces or inserts the row as a whole by its _id, but copies the fields in
        // ProvenanceFields.All from the stored version, so incoming data cannot overwrite them. A
        // new row is inserted as it was given.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var document = CompactMeasurementConverter.ConvertToBson(measurement);
        var existing = await collection.FindByIdAsync(document["_id"]);
        if (existing is not null)
        {
            // The stored provenance fields survive the replacement.
            foreach (var fieldName in ProvenanceFields.All)
            {
                if (existing.TryGetValue(fieldName, out var value))
                {
                    document[fieldName] = value;
                }
            }
        }

        await collection.UpsertAsync(document);
    }

    internal static void RecordChange(BsonDocument document, ProvenanceChange change, ProvenancePerson person, DateTimeOffset at)
    {
        // A history value that is missing, or that is not an array, is replaced by a new array
        // before the change is appended.
        var history = document.TryGetValue("history", out var existingHistory) && existingHistory.IsArray
            ? existingHistory.AsArray
            : new BsonArray();
        history.Add(BsonMapper.Global.Serialize(change));
        document["history"] = history;
        // Only the document in memory changes; the caller must still write it back, as
        // SetCategoryAssignment does.
        document["Meta_ModifiedBy"] = person.Name;
        document["Meta_ModifiedAt"] = ProvenanceFields.Format(at);

        var personKey = person.Key;
        if (personKey != null)
        {
            document["Prov_ModifiedById"] = personKey;
            return;
        }

        // Without a person key, any id left by an earlier editor is removed, so the modifier
        // fields describe a single person.
        document.Remove("Prov_ModifiedById");
    }

    public async Task<int> GetMaxCompactMeasurementIndex(string vaultId, string measurementBundleId)
    {
        // Finds the largest Meta_Index in the bundle by sorting descending and taking one row. It
        // returns 0 for an empty bundle or when that row's index is missing or not numeric.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var bundleObjectId = new ObjectId(measurementBundleId);
        var latest = await collection.Query()
            .Where("$.bundleId = @0", new BsonValue[] { bundleObjectId })
            .OrderByDescending("$.Meta_Index")
            .Limit(1)
            .FirstOrDefaultAsync();

        if (latest is not null && latest.TryGetValue("Meta_Index", out var index) && index.IsNumber)
        {
            return index.AsInt32;
        }

        return 0;
    }

    public async Task<List<string>> GetCompactMeasurementIds(string vaultId, string measurementBundleId, IReadOnlyCollection<CompactFieldFilter>? filters = null, CancellationToken cancellationToken = default)
    {
        // Filtered variant: the bundle condition and each filter are separate Where calls, which
        // LiteDB combines with AND.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var query = collection.Query().Where("$.bundleId = @0", new BsonValue[] { new ObjectId(measurementBundleId) });
        var documents = await ApplyFieldFilters(query, filters).Select(BsonExpression.Create("{ _id: $._id }")).ToListAsync();

        var identifiers = new List<string>(documents.Count);
        foreach (var document in documents)
        {
            // On cancellation, the ids collected so far are returned rather than an exception.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            identifiers.Add(document["_id"].AsObjectId.ToString());
        }

        return identifiers;
    }

    internal static string FieldPath(string field)
    {
        // A key with indices is looked up first as a literal field name, then as an indexed path.
        var match = FieldPathParts.Match(field);
        // The lazy name group stops where the trailing run of [digits] begins. For example,
        // "a[1][3]" splits into "a" and "[1][3]", while "a[x]" has no index part.
        var name = match.Groups["name"].Value;
        var indices = match.Groups["index"].Value;
        // Names that are not plain identifiers are quoted. For example, "my field" becomes "$.['my
        // field']", and "temp" stays "$.temp".
        var plain = PlainFieldName.IsMatch(name) ? "$." + name + indices : "$." + Quoted(name) + indices;
        // With indices, a literal key wins over the array element. For example, "values[2]" gives
        // "COALESCE($.['values[2]'], $.values[2])", so a field actually named "values[2]" is used
        // before element 2 of "values".
        return indices.Length == 0 ? plain : $"COALESCE($.{Quoted(field)}, {plain})";
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslash added for a quote is not doubled.
    /// For example, it's becomes ['it\'s'].
    /// </summary>
    private static string Quoted(string name) => "['" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "']";

    // Applies each filter's expression to the query; filters without an expression are skipped.
    private static ILiteQueryableAsync<BsonDocument> ApplyFieldFilters(ILiteQueryableAsync<BsonDocument> query, IReadOnlyCollection<CompactFieldFilter>? filters)
    {
        // A null filter collection adds no conditions; each filter becomes its own Where, so
        // filters are combined with AND.
        foreach (var filter in filters ?? Array.Empty<CompactFieldFilter>())
        {
            var (predicate, predicateArguments) = BuildFilterExpression(filter);
            if (predicate != null)
            {
                query = query.Where(predicate, predicateArguments);
            }
        }

        return query;
    }

    private static (string? Expression, BsonValue[] Arguments) BuildFilterExpression(CompactFieldFilter filter)
    {
        var arguments = new List<BsonValue>();

        // Full-text search takes precedence: when fields are given and the value is not blank, the
        // selected values and conditions of this filter are ignored.
        if (filter.FullTextFields is { Count: > 0 } && !string.IsNullOrWhiteSpace(filter.Value))
        {
            var termIndex = arguments.Count;
            // One lowercased "%term%" parameter is shared by every field clause. For example, "Ab"
            // over fields x and y gives "(LOWER(STRING($.x)) LIKE @0 OR LOWER(STRING($.y)) LIKE
            // @0)" with "%ab%".
            arguments.Add($"%{filter.Value.ToLowerInvariant()}%");
            var clauses = filter.FullTextFields.Select(field => $"LOWER(STRING({FieldPath(field)})) LIKE @{termIndex}");
            return ("(" + string.Join(" OR ", clauses) + ")", arguments.ToArray());
        }

        var clause = new List<string>();

        if (filter.SelectedValues != null && filter.SelectedValues.Count > 0)
        {
            // The selected values are converted by ValueType and passed as one array parameter, so
            // numbers are matched against numeric fields.
            var inArray = new BsonArray(filter.SelectedValues.Select(value => ToBsonValue(value, filter.ValueType)));
            var argIndex = arguments.Count;
            arguments.Add(inArray);
            var inClause = $"{FieldPath(filter.FieldKey)} IN @{argIndex}";
            if (filter.IncludeBlanks)
            {
                // IncludeBlanks widens the IN test to rows where the field is missing or null.
                inClause = $"({inClause} OR {FieldPath(filter.FieldKey)} = null)";
            }

            clause.Add(inClause);
        }
        else if (filter.SelectedValues is { Count: 0 } && filter.IncludeBlanks)
        {
            // Nothing chosen but "(Blanks)" checked - show only the missing values.
            clause.Add($"{FieldPath(filter.FieldKey)} = null");
        }

        // Blank conditions are dropped; the rest are joined with OR or AND as ConditionsUseOr
        // says, and the group is combined with the selected-value clause using AND.
        if (filter.Conditions is { Count: > 0 })
        {
            var conditionClauses = new List<string>();
            foreach (var condition in filter.Conditions)
            {
                var conditionClause = BuildConditionClause(filter.FieldKey, filter.ValueType, condition, arguments);
                if (conditionClause != null)
                {
                    conditionClauses.Add(conditionClause);
                }
            }

            if (conditionClauses.Count > 0)
            {
                clause.Add("(" + string.Join(filter.ConditionsUseOr ? " OR " : " AND ", conditionClauses) + ")");
            }
        }

        // The single-value equality is used only when neither SelectedValues nor Conditions was
        // set. For example, Value "5" with type Number gives "$.x = @0" with the double 5.
        if (clause.Count == 0 && filter is not null && filter.SelectedValues is null && filter.Conditions is null)
        {
            var argIndex = arguments.Count;
            arguments.Add(ToBsonValue(filter.Value, filter.ValueType));
            return filter.IncludeMissing
                ? ($"{FieldPath(filter.FieldKey)} = @{argIndex} OR {FieldPath(filter.FieldKey)} = null", arguments.ToArray())
                : ($"{FieldPath(filter.FieldKey)} = @{argIndex}", arguments.ToArray());
        }

        // An empty SelectedValues list without blanks, and with no usable conditions, ends up
        // here, so it filters nothing rather than matching nothing.
        if (clause.Count == 0)
        {
            return (null, Array.Empty<BsonValue>());
        }

        return ("(" + string.Join(" AND ", clause) + ")", arguments.ToArray());
    }

    // A condition applies only to rows that carry the field, so it pairs the value test with a null check.
    private static string? BuildConditionClause(string fieldKey, CompactFieldValueType valueType, FieldCondition condition, List<BsonValue> arguments)
    {
        // For example, field "t" with GreaterThan "3" of type Number gives "($.t != null AND $.t >
        // @k)", where k is the next free parameter number.
        var path = FieldPath(fieldKey);
        var rawClause = BuildRawConditionClause(path, valueType, condition, arguments);

        return rawClause == null ? null : $"({path} != null AND {rawClause})";
    }

    // The bare operator expression over an already-built BSON path.
    private static string? BuildRawConditionClause(string path, CompactFieldValueType valueType, FieldCondition condition, List<BsonValue> arguments)
    {
        // Every case appends its own parameters to the shared list, so the placeholder numbers
        // continue from the clauses built before it.
        switch (condition.Operator)
        {
            case FieldFilterOperator.Between:
            {
                // Between needs both bounds and includes both ends; the bounds are not reordered,
                // so 10 and 5 match nothing.
                if (string.IsNullOrWhiteSpace(condition.Value) || string.IsNullOrWhiteSpace(condition.SecondValue))
                {
                    return null;
                }

                var firstIndex = arguments.Count;
                arguments.Add(ToBsonValue(condition.Value, valueType));
                var secondIndex = arguments.Count;
                arguments.Add(ToBsonValue(condition.SecondValue, valueType));
                return $"({path} >= @{firstIndex} AND {path} <= @{secondIndex})";
            }
            case FieldFilterOperator.Contains:
            {
                // Only an empty value is rejected here, so a whitespace value is searched for,
                // unlike the blank check in the default branch.
                if (string.IsNullOrEmpty(condition.Value))
                {
                    return null;
                }

                var argIndex = arguments.Count;
                arguments.Add($"%{condition.Value.ToLowerInvariant()}%");
                // Both sides are lowercased, which makes the match case-insensitive, and STRING
                // lets numbers match by their text.
                return $"LOWER(STRING({path})) LIKE @{argIndex}";
            }
            case FieldFilterOperator.BeginsWith:
            {
                if (string.IsNullOrEmpty(condition.Value))
                {
                    return null;
                }

                var argIndex = arguments.Count;
                // Unlike Contains, the pattern has no leading %, so it matches from the start of
                // the text.
                arguments.Add($"{condition.Value.ToLowerInvariant()}%");
                return $"LOWER(STRING({path})) LIKE @{argIndex}";
            }
            default:
            {
                if (string.IsNullOrWhiteSpace(condition.Value))
                {
                    return null;
                }

                var argIndex = arguments.Count;
                arguments.Add(ToBsonValue(condition.Value, valueType));
                // Unknown operators fall back to equality.
                var operatorText = condition.Operator switch
                {
                    FieldFilterOperator.Equals => "=",
                    FieldFilterOperator.NotEquals => "!=",
                    FieldFilterOperator.GreaterThan => ">",
                    FieldFilterOperator.LessThan => "<",
                    _ => "=",
                };

                return $"{path} {operatorText} @{argIndex}";
            }
        }
    }

    // ------------------------------------------------------------ compact rows

    private ILiteCollectionAsync<BsonDocument> GetMeasurementsCollectionAsBson(string vaultId)
        => database.GetCollection($"measurements_{vaultId}", BsonAutoId.ObjectId);

    // Filter values arrive as strings; numbers and booleans are matched by their native
    // BSON type rather than as strings.
    private static BsonValue ToBsonValue(string value, CompactValueKind valueType)
    {
        // If parsing fails, the text is kept as a string. For example, Number "abc" stays "abc";
        // NumberStyles.Any with the invariant culture reads "1,000" as 1000 and "1,5" as 15.
        // bool.TryParse accepts "true" and "False" in any case.
        switch (valueType)
        {
            case CompactValueKind.Number when double.TryParse(value, NumberStyles.Any,
                CultureInfo.InvariantCulture, out var number):
                return number;
            case CompactValueKind.Boolean when bool.TryParse(value, out var boolean):
                return boolean;
            default:
                return value;
        }
    }

    public async Task<DistinctColumnValues> GetDistinctCompactFieldValues(string vaultId, string measurementBundleId,
        string fieldKey, int limit,
        CancellationToken cancellationToken = default)
    {
        // Projects the field for every row of the bundle into memory, then keeps distinct
        // non-blank values in document order.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var bundle = new ObjectId(measurementBundleId);
        var query = collection.Query()
            .Where("$.bundleId = @0", bundle)
            .Select($"{{ v: {FieldPath(fieldKey)} }}");

        var seen = new HashSet<string>();
        var values = new List<object>();
        var hasBlanks = false;
        var truncated = false;
        foreach (var doc in await query.ToListAsync())
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Both a missing field and a stored null set hasBlanks, and neither is counted as a
            // value.
            var value = doc.TryGetValue("v", out var v) ? v : BsonValue.Null;
            if (value.IsNull)
            {
                hasBlanks = true;
                continue;
            }

            // Values are deduplicated by their string form. For example, the number 1 and the
            // string "1" count as one value, and only the first one seen is kept. Lists and
            // sub-documents compare by their JSON, as their raw form prints only its type name.
            if (!seen.Add(value.IsArray || value.IsDocument ? value.ToString() : value.RawValue?.ToString() ?? value.ToString()))
            {
                continue;
            }

            // The limit is checked after deduplication, so duplicates of kept values never set
            // truncated. For example, with limit 2 and values a, b, a, c, the result holds a and b
            // and is truncated; with limit 0, no value is kept.
            if (values.Count >= limit)
            {
                truncated = true;
                continue;
            }

            // The value is deserialized to a plain object, so callers get native .NET types
            // instead of BsonValue.
            values.Add(BsonMapper.Global.Deserialize<object>(value));
        }

        return new DistinctColumnValues(values, hasBlanks, truncated);
    }

    // ------------------------------------------------------------------ measurements

    public async Task<MeasurementComponent> GetMeasurement(string vaultId, string measurementId, bool loadFiles)
    {
        // A missing component throws EntryNotFoundException, whereas the lookup by source
        // identifier returns null. With loadFiles, the file references are replaced by their
        // loaded bytes.
        var collection = await GetMeasurementsCollection(vaultId);

        var measurementLiteDto = await collection.FindByIdAsync(new ObjectId(measurementId));
        if (measurementLiteDto == null)
        {
            throw new EntryNotFoundException();
        }

        if (loadFiles)
        {
            // LoadFiles changes the DTO's children in place before it is converted to the entity
            // below.
            await LoadFiles(vaultId, measurementLiteDto);
        }

        return measurementLiteDto.ToGenericDto().ToEntity();
    }

    public async Task<MeasurementComponent?> GetMeasurementBySourceIdentifier(string vaultId,
        string sourceIdentifier,
        bool loadFiles)
    {
        var collection = await GetMeasurementsCollection(vaultId);
        // Uses the unique SourceIdentifier index, so at most one component matches.
        var measurementLiteDto =
            await collection.FindOneAsync(predicate => predicate.SourceIdentifier == sourceIdentifier);

        if (measurementLiteDto == null)
        {
            return null;
        }

        if (loadFiles)
        {
            await LoadFiles(vaultId, measurementLiteDto);
        }

        return measurementLiteDto.ToGenericDto().ToEntity();
    }

    public async Task<(MeasurementComponent, MeasurementMeta)>
        GetMeasurementAndMeta(string vaultId, string measurementId, bool loadFiles)
    {
        var measurementComponent = await GetMeasurement(vaultId, measurementId, loadFiles);
        // The meta part is null when the component has no meta record.
        var meta = await GetMeasurementMeta(vaultId, measurementId);

        return (measurementComponent, meta);
    }

    public async Task<(MeasurementComponent?, MeasurementMeta?)> GetMeasurementAndMetaBySourceIdentifier(
        string vaultId,
        string sourceIdentifier,
        bool loadFiles)
    {
        var measurementComponent =
            await GetMeasurementBySourceIdentifier(vaultId, sourceIdentifier, loadFiles);
        if (measurementComponent == null)
        {
            return (measurementComponent, null);
        }
            
        // The meta is found by the component's identifier, which AddMeasurement stored on the
        // meta.
        var meta = await GetMeasurementMeta(vaultId, measurementComponent.Identifier!);

        return (measurementComponent, meta);
    }

    public async Task<IEnumerable<MeasurementMeta>> SearchMeasurementsMeta(string vaultId, DateTimeOffset startTime,
        DateTimeOffset endTime, int skip, int limit)
    {
        var collection = await GetMeasurementsMetaCollection(vaultId);

        // Compare ms-epoch integers rather than DateTime values.
        var startUnix = startTime.ToUnixTimeMilliseconds();
        var endUnix = endTime.ToUnixTimeMilliseconds();
        // Both ends of the range are inclusive, and the newest records come first.
        var dtos = await collection.Query()
            .Where("$.Timestamp >= @0 AND $.Timestamp <= @1", startUnix, endUnix)
            .OrderByDescending("$.Timestamp")
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();

        if (dtos == null)
        {
            throw new EntryNotFoundException();
        }

        return dtos.Select(dto =>
            RecordHelper.Apply(new MeasurementMetaGenericDto { MeasurementIdentifier = dto.MeasurementIdentifier },
                dto).ToEntity());
    }

    public async Task<IEnumerable<MeasurementMeta>> SearchMeasurementsMeta(string vaultId,
        Expression<Func<MeasurementMeta, bool>> predicate,
        Expression<Func<MeasurementMeta, object>> orderPredicate, bool ascending, int skip, int limit)
    {
        var metaCollection = await GetMeasurementsMetaCollection(vaultId);
        // The predicate and the sort key are rewritten from the entity to the stored DTO, so
        // filtering, sorting and paging all run in the database.
        var metaPredicate = predicate.ConvertBooleanExpression<MeasurementMeta, MeasurementMetaLiteDto>();
        var metaOrder = orderPredicate.ConvertObjectExpression<MeasurementMeta, MeasurementMetaLiteDto>();

        var metaQuery = metaCollection.Query().Where(metaPredicate);
        metaQuery = ascending ? metaQuery.OrderBy(metaOrder) : metaQuery.OrderByDescending(metaOrder);

        var metaDtos = await metaQuery.Skip(skip).Limit(limit).ToListAsync();
        if (metaDtos == null)
        {
            throw new EntryNotFoundException();
        }

        return metaDtos.Select(metaDto =>
            RecordHelper.Apply(new MeasurementMetaGenericDto { MeasurementIdentifier = metaDto.MeasurementIdentifier },
                metaDto).ToEntity());
    }

    public async Task<IEnumerable<MeasurementComponent>> SearchMeasurements(string vaultId,
        Expression<Func<MeasurementComponent, bool>> predicate,
        Expression<Func<MeasurementComponent, object>> orderPredicate, bool ascending, int skip, int limit,
        bool loadFiles)
    {
        // Same translation as for meta searches, applied to components.
        var collection = await GetMeasurementsCollection(vaultId);
        var dtoExpression = predicate.ConvertBooleanExpression<MeasurementComponent,
            MeasurementComponentLiteDto>();
        var dtoExpressionObject = orderPredicate.ConvertObjectExpression<MeasurementComponent,
            MeasurementComponentLiteDto>();

        var query = collection.Query().Where(dtoExpression);
        query = ascending ? query.OrderBy(dtoExpressionObject) : query.OrderByDescending(dtoExpressionObject);

        var dtos = await query.Skip(skip).Limit(limit)
            .ToListAsync();

        if (dtos == null)
        {
            throw new EntryNotFoundException();
        }

        if (loadFiles)
        {
            // ToList copies the list but not the DTOs, so the changes LoadFiles makes to each DTO
            // carry into the Select below.
            dtos = dtos.ToList();
            foreach (var dto in dtos)
            {
                await LoadFiles(vaultId, dto);
            }
        }

        // The conversion is deferred and runs each time the returned sequence is enumerated.
        return dtos.Select(dto => dto.ToGenericDto().ToEntity());
    }

    public async Task<IEnumerable<MeasurementComponent>> SearchMeasurements(string vaultId, DateTimeOffset startTime,
        DateTimeOffset endTime, bool loadFiles, int skip, int limit)
    {
        var collection = await GetMeasurementsCollection(vaultId);

        // Compare ms-epoch integers rather than DateTime values.
        var startUnix = startTime.ToUnixTimeMilliseconds();
        var endUnix = endTime.ToUnixTimeMilliseconds();
        // Same inclusive, newest-first range query as the meta search, run against the component
        // Timestamp field.
        var dtos = await collection.Query()
            .Where("$.Timestamp >= @0 AND $.Timestamp <= @1", startUnix, endUnix)
            .OrderByDescending("$.Timestamp")
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();

        if (dtos == null)
        {
            throw new EntryNotFoundException();
        }

        if (loadFiles)
        {
            dtos = dtos.ToList();
            foreach (var dto in dtos)
            {
                await LoadFiles(vaultId, dto);
            }
        }

        return dtos.Select(dto => dto.ToGenericDto().ToEntity());
    }

    public async Task DeleteMeasurements(string vaultId,
        Expression<Func<MeasurementMeta, bool>> predicate)
    {
        // The entity predicate is rewritten to one over the meta DTO; the meta records drive the
        // deletion.
        var dtoExpression = predicate.ConvertBooleanExpression<MeasurementMeta, MeasurementMetaLiteDto>();
        await DeleteMeasurementsByMetaPredicate(vaultId, dtoExpression);
    }

    public async Task DeleteAllMeasurements(string vaultId)
    {
        // Because deletion walks meta records, a component without a meta record is not removed by
        // this path.
        await DeleteMeasurementsByMetaPredicate(vaultId, dto => true);
    }

    public async Task DeleteAllMeasurementsInModule(string vaultId, string moduleId)
    {
        // Selects every meta whose module identifier equals moduleId, together with its component.
        await DeleteMeasurementsByMetaPredicate(vaultId, dto => dto.ModuleIdentifier == moduleId);
    }

    private async Task DeleteMeasurementsByMetaPredicate(string vaultId,
        Expression<Func<MeasurementMetaLiteDto, bool>> dtoPredicate)
    {
        var metaCollection = await GetMeasurementsMetaCollection(vaultId);
        var measurementsCollection = await GetMeasurementsCollection(vaultId);

        // Delete in pages of matching metas: each meta's measurement goes first, after its
        // referenced files are collected, then the meta itself. Files no longer referenced
        // are purged once every page is done.
        var candidates = new HashSet<string>();
        while (true)
        {
            // No offset is needed: each meta in the batch is deleted, so the next query returns
            // the next ones. For example, 600 metas are handled in batches of 256, 256 and 88.
            var metaDtos = await metaCollection.Query()
                .Where(dtoPredicate)
                .Limit(256)
                .ToListAsync();
            if (metaDtos.Count == 0)
            {
                break;
            }

            foreach (var metaDto in metaDtos)
            {
                // A meta reaches its component through MeasurementObjectId, which is the
                // component's ObjectId.
                var measurementDto = await measurementsCollection.FindByIdAsync(metaDto.MeasurementObjectId);
                if (measurementDto != null)
                {
                    CollectFileReferences(measurementDto.ToGenericDto(), candidates);
                    await measurementsCollection.DeleteAsync(measurementDto.ObjectId);
                }

                await metaCollection.DeleteAsync(metaDto.ObjectId);
            }
        }

        // The purge runs once, after all pages, so a file shared by two deleted measurements is
        // checked once against the documents that remain.
        await PurgeUnreferencedFiles(vaultId, candidates);
    }

    public void AddCustomSerialization<TValue>(Func<object, string> serializeFunction,
        Func<string, object> deserializeFunction)
    {
        // The serializer pair is registered through a static helper, not on this instance.
        TypeSerializationHelper.AddCustomSerialization<TValue>(serializeFunction, deserializeFunction);
    }

    public void AddCustomSerializationByTypeName(string typeName, Func<object, string> serializeFunction,
        Func<string, object> deserializeFunction)
    {
        TypeSerializationHelper.AddCustomSerializationByTypeName(typeName, serializeFunction, deserializeFunction);
    }

    /// <summary>
    /// Matches every character other than lowercase a to z and the hyphen; AddMeasurement applies
    /// it after lowercasing a tag.
    /// </summary>
    [GeneratedRegex("[^a-z-]")]
    private static partial Regex TagAlienCharactersRegex();

    public async Task<MeasurementMeta> UpdateMeasurementMeta(string vaultId, MeasurementMeta updatedMeta)
    {
        // The update is located through the measurement identifier, so it is required before any
        // lookup.
        var measurementIdentifier = updatedMeta.MeasurementIdentifier;
        if (string.IsNullOrEmpty(measurementIdentifier))
        {
            throw new VaultException("Unable to update meta, measurement ID is empty.");
        }

        var existingMeta = await GetMeasurementMeta(vaultId, measurementIdentifier);
        // The with-copy puts the stored meta's Identifier on the update without changing the
        // caller's object, so the DTO's ObjectId points at the existing record.
        var newMeta = updatedMeta with { Identifier = existingMeta.Identifier };

        var dto = new MeasurementMetaLiteDto(newMeta.ToGenericDto())
        {
            MeasurementIdentifier = existingMeta.MeasurementIdentifier
        };
        var metaCollection = await GetMeasurementsMetaCollection(vaultId);
        // The whole stored document is replaced, so fields missing from updatedMeta are not kept;
        // if no record matched, VaultException is thrown.
        var updated = await metaCollection.UpdateAsync(dto.ObjectId, dto);
        if (!updated)
        {
            throw new VaultException(
                $"Unable to update meta for measurement ID {existingMeta.MeasurementIdentifier} and meta ID {existingMeta.Identifier}.");
        }

        return RecordHelper.Apply(new MeasurementMetaGenericDto { MeasurementIdentifier = dto.MeasurementIdentifier }, dto).ToEntity();
    }

    /// <summary>
    /// Updates a measurement component and returns the updated measurement.
    /// </summary>
    /// <returns>UpdatedMeasurementComponent, most importantly with saved field file ids.</returns>
    /// <exception cref="VaultException"></exception>
    public async Task<MeasurementComponent> UpdateMeasurement(string vaultId,
        MeasurementComponent updatedMeasurementComponent)
    {
        // Order of steps: store the new binary files, read the stored version to collect its old
        // file references, replace the document, then purge the old references that nothing uses
        // any more.
        if (string.IsNullOrEmpty(updatedMeasurementComponent.Identifier))
        {
            throw new VaultException("Unable to update meta, measurement ID is empty.");
        }

        var dto = updatedMeasurementComponent.ToGenericDto();

        // Binary children become file references before the DTO is built, so the stored document
        // never holds file bytes.
        await StoreFiles(vaultId, dto);

        // As on insert, Timestamp is reset to the current UTC time on every update.
        var liteDto = new MeasurementComponentLiteDto(dto)
        {
            Type = dto.Type, Timestamp = DateTimeOffset.UtcNow
        };

        var collection = await GetMeasurementsCollection(vaultId);
        // The old version must be read before UpdateAsync, because its file references are gone
        // once the document is replaced.
        var existing = await collection.FindByIdAsync(liteDto.ObjectId);
        var candidates = new HashSet<string>();
        if (existing != null)
        {
            CollectFileReferences(existing.ToGenericDto(), candidates);
        }

        var updated = await collection.UpdateAsync(liteDto.ObjectId, liteDto);
        if (!updated)
        {
            throw new VaultException(
                "Unable to update measurement for measurement ID " + updatedMeasurementComponent.Identifier + ".");
        }

        // The purge scans the current documents, so old files that the new version still
        // references are kept.
        await PurgeUnreferencedFiles(vaultId, candidates);
        return liteDto.ToGenericDto().ToEntity();
    }
    
    // -- measurement storage info (document + file bytes) --

    private ILiteCollectionAsync<BsonDocument> GetMeasurementsMetaCollectionAsBson(string vaultId)
        => database.GetCollection($"mmeta_{vaultId}", BsonAutoId.ObjectId);

    /// <inheritdoc />
    public async IAsyncEnumerable<MeasurementStorageInfo> EnumerateMeasurementStorageInfos(string vaultId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Every compact row is loaded first, and then each row costs extra lookups for its
        // component, its meta and its file sizes. Cancellation ends the stream quietly.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        foreach (var doc in await collection.Query().ToListAsync())
        {
            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            yield return await BuildStorageInfo(vaultId, doc);
        }
    }

    /// <inheritdoc />
    public async Task<MeasurementStorageInfo?> GetMeasurementStorageInfo(string vaultId, string measurementId,
        CancellationToken cancellationToken = default)
    {
        // An imported measurement has a compact row; otherwise it is a full component.
        var compactCollection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        // A malformed measurementId throws from the ObjectId constructor; an id matching neither a
        // compact row nor a component returns null.
        var compact = await compactCollection.FindByIdAsync(new ObjectId(measurementId));
        if (compact != null)
        {
            return await BuildStorageInfo(vaultId, compact);
        }

        var full = await GetMeasurementsCollectionAsBson(vaultId).FindByIdAsync(new ObjectId(measurementId));
        if (full == null)
        {
            return null;
        }

        var fileIds = new HashSet<string>();
        // For a full component only, the size is its own document plus its meta document, with
        // files taken from its references and BundleId left null.
        var documentBytes = GetDocumentBytes(full);
        CollectComponentFileIds(full, fileIds);
        documentBytes += await GetMetaDocumentBytes(vaultId, measurementId);
        var (fileBytes, fileCount) = await SumFileSizes(vaultId, fileIds);
        return new MeasurementStorageInfo
        {
            MeasurementId = measurementId, BundleId = null, DocumentBytes = documentBytes, FileBytes = fileBytes,
            FileCount = fileCount,
        };
    }

    private async Task<MeasurementStorageInfo> BuildStorageInfo(string vaultId, BsonDocument compactDocument)
    {
        // Both ids are read as ObjectIds, so a row without a bundleId cannot be measured here.
        var bundleId = compactDocument["bundleId"].AsObjectId;
        var id = compactDocument["_id"].AsObjectId;
        
        // Sizes are added up across the row, the component with the same id and the meta. For
        // example, a 1 KB row, a 3 KB component and a 0.5 KB meta give 4.5 KB.
        var documentBytes =  GetDocumentBytes(compactDocument);
        var fileIds = new HashSet<string>();
        // File ids from the row and from the component go into one set, so a file referenced by
        // both is counted once.
        CollectCompactFileIds(compactDocument, fileIds);

        // The row plus, for an imported measurement, its preserved source component.
        var full = await GetMeasurementsCollectionAsBson(vaultId).FindByIdAsync(id);
        if (full != null)
        {
            documentBytes += GetDocumentBytes(full);
            CollectComponentFileIds(full, fileIds);
        }

        documentBytes += await GetMetaDocumentBytes(vaultId, id.ToString());

        var (fileBytes, fileCount) = await SumFileSizes(vaultId, fileIds);
        return new MeasurementStorageInfo
        {
            MeasurementId = id.ToString(),
            BundleId = bundleId.ToString(),
            DocumentBytes = documentBytes,
            FileBytes = fileBytes,
            FileCount = fileCount,
        };
    }

    private async Task<long> GetMetaDocumentBytes(string vaultId, string measurementId)
    {
        var collection = GetMeasurementsMetaCollectionAsBson(vaultId);
        // Reads the raw meta collection by its stored mId field and returns 0 when no record
        // exists.
        var document = await collection.Query()
            .Where("$.mId = @0", measurementId)
            .Limit(1)
            .FirstOrDefaultAsync();
        return document is null ? 0 : GetDocumentBytes(document);
    }

    /// <summary>The BSON byte size a document occupies -- its serialized form matches
    /// what LiteDB persists on disk for the record.</summary>
    private static long GetDocumentBytes(BsonDocument document) => BsonSerializer.Serialize(document).Length;

    /// <summary>
    /// The lazy name group plus the anchored trailing run of [digits] split a field key for
    /// FieldPath.
    /// </summary>
    private static readonly Regex FieldPathParts = new(@"^(?<name>.*?)(?<index>(\[\d+\])*)$", RegexOptions.Compiled);
    /// <summary>
    /// Names that LiteDB accepts after "$." without quoting.
    /// </summary>
    private static readonly Regex PlainFieldName = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    private async Task<(long TotalBytes, int TotalFiles)> SumFileSizes(string vaultId, IReadOnlyCollection<string> fileIds)
    {
        var totalBytes = 0L;
        // Each file costs one call to the storage service; FileCount is the number of distinct
        // ids, whatever size each lookup returns.
        foreach (var fileId in fileIds)
        {
            totalBytes += await fileStorageService.GetFileSize(vaultId, fileId);
        }

        return (totalBytes, fileIds.Count);
    }

    private static void CollectCompactFileIds(BsonDocument compactDocument, HashSet<string> fileIds)
    {
        // A missing or null "files" field means the row references no files.
        if (!compactDocument.TryGetValue("files", out var filesValue) || filesValue.IsNull)
        {
            return;
        }

        // Every file in every collection is gathered, and entries with an empty id are skipped.
        var fileCollections = BsonMapper.Global.Deserialize<List<FileCollection>>(filesValue) ?? new();
        foreach (var file in fileCollections.SelectMany(fileCollection => fileCollection.Files))
        {
            if (!string.IsNullOrEmpty(file.Id))
            {
                fileIds.Add(file.Id);
            }
        }
    }

    internal static void CollectRecordFileIds(BsonValue value, HashSet<string> fileIds)
    {
        if (value.IsDocument)
        {
            foreach (var (key, nested) in value.AsDocument)
            {
                // Underscores are removed and the key is lowercased before the suffix test. For
                // example, "Photo_File_Id" becomes "photofileid" and its string value is
                // collected.
                var normalizedKey = key.Replace("_", "").ToLowerInvariant();
                if (normalizedKey.EndsWith("fileid") && nested.IsString && !string.IsNullOrEmpty(nested.AsString))
                {
                    fileIds.Add(nested.AsString);
                    continue;
                }

                // "fileIds"-style keys count only when their value is an array, and only its
                // non-empty strings are taken; any other value under these keys is walked like
                // ordinary data.
                if (normalizedKey.EndsWith("fileids") && nested.IsArray)
                {
                    foreach (var item in nested.AsArray.Where(item => item.IsString && !string.IsNullOrEmpty(item.AsString)))
                    {
                        fileIds.Add(item.AsString);
                    }

                    continue;
                }

                // Other values are searched recursively, so ids nested at any depth in the record
                // are found.
                CollectRecordFileIds(nested, fileIds);
            }

            return;
        }

        if (value.IsArray)
        {
            foreach (var item in value.AsArray)
            {
                CollectRecordFileIds(item, fileIds);
            }
        }
    }

    private static void CollectComponentFileIds(BsonDocument componentDocument, HashSet<string> fileIds)
    {
        // The raw document is mapped to the typed DTO so that the same file-reference walk as for
        // typed components applies.
        var dto = LiteDtoConverters.ToGenericDto(BsonMapper.Global.ToObject<MeasurementComponentLiteDto>(componentDocument));
        CollectFileReferences(dto, fileIds);
    }

    private static void CollectFileReferences(MeasurementComponentGenericDto dto, HashSet<string> fileIds)
    {
        // Only the children's Data is inspected, never the root's own Data, which matches
        // StoreFiles rewriting children only.
        foreach (var child in dto.Components ?? new List<MeasurementComponentGenericDto>())
        {
            if (child.Data is FileReferenceDataGenericDto fileReference && !string.IsNullOrEmpty(fileReference.FileIdentifier))
            {
                fileIds.Add(fileReference.FileIdentifier);
            }

            if (child.Components?.Count > 0)
            {
                // Grandchildren are searched recursively through the same set.
                CollectFileReferences(child, fileIds);
            }
        }
    }

    public async Task<long> CompactDatabase()
    {
        // A rebuild with no options rewrites the data file and keeps its current settings.
        return await database.RebuildAsync(null);
    }

    public async Task ChangeDatabasePassword(string password)
    {
        // The password is changed by rebuilding the data file with the new password.
        await database.RebuildAsync(new RebuildOptions { Password = password });
    }

    public Task<OrphanScanResult> ScanOrphans(string vaultId, CancellationToken cancellationToken = default)
    {
        // Scan only: it reports orphans without deleting anything or reporting progress.
        return ScanForOrphansAsync(vaultId, false, null, cancellationToken);
    }

    public Task<OrphanScanResult> CleanupOrphans(string vaultId, IProgress<double> progress = null, CancellationToken cancellationToken = default)
    {
        // The same scan, but it deletes what it finds and reports progress as a fraction from 0 to
        // 1.
        return ScanForOrphansAsync(vaultId, true, progress, cancellationToken);
    }

    public async Task<int> DeleteCompactMeasurementsByBundle(string vaultId, string bundleId)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var bundleObjectId = new LiteDB.ObjectId(bundleId);
        // Deletes every row of the bundle in one call and returns how many were removed.
        return await collection.DeleteManyAsync(d => d["bundleId"].AsObjectId == bundleObjectId);
    }

    public async Task DeleteMeasurement(string vaultId, string measurementIdentifier)
    {
        // Removes the meta, then the component, then any of its files that are no longer
        // referenced; a missing meta or component is skipped. The compact row with this id is left
        // in place.
        var objectId = new ObjectId(measurementIdentifier);

        var measurementMetaCollection = await GetMeasurementsMetaCollection(vaultId);
        var componentCollection = await GetMeasurementsCollection(vaultId);

        var metaDoc = await measurementMetaCollection.FindOneAsync(predicate => predicate.MeasurementObjectId == objectId);
        if (metaDoc != null)
        {
            await measurementMetaCollection.DeleteAsync(metaDoc.ObjectId);
        }

        var fileIds = new HashSet<string>();
        var component = await componentCollection.FindByIdAsync(objectId);
        if (component != null)
        {
            // File ids are collected before the delete, because they can no longer be read from
            // the document afterwards.
            CollectFileReferences(LiteDtoConverters.ToGenericDto(component), fileIds);
            await componentCollection.DeleteAsync(objectId);
        }

        await PurgeUnreferencedFiles(vaultId, fileIds);
    }

    /// <summary>
    /// Enumerates measurements from the vault-scoped compact measurement collection.
    /// </summary>
    /// <param name="vaultId">The vault id.</param>
    /// <param name="metricId">The metric id used to matche the sort index.</param>
    /// <param name="ascending">Whether the results should be sorted ascending.</param>
    /// <returns>
    /// An async enumerable of <see cref="CompactMeasurement"/> values.
    /// Enumeration skips documents that cannot be converted.
    /// </returns>
    public async IAsyncEnumerable<CompactMeasurement> FindCompactMeasurementsForColumn(string vaultId, string measurementBundleId, string metricId, bool ascending, int skip, int limit, IReadOnlyCollection<CompactFieldFilter>? filters = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The sort index is attempted only for a non-blank metric; its expression is the same
        // FieldPath used for ordering below, so index and sort agree.
        ILiteCollectionAsync<BsonDocument> collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        bool hasSortIndex = false;
        if (!string.IsNullOrWhiteSpace(metricId))
        {
            string indexName = SortIndexName(metricId);
            hasSortIndex = await TryPrepareSortIndex($"compact_measurements_{vaultId}#{metricId}", () => collection.EnsureIndexAsync(indexName, FieldPath(metricId)));
        }

        // Cancellation during index preparation ends the stream without querying.
        if (cancellationToken.IsCancellationRequested)
        {
            yield break;
        }

        // The bundle id is parsed without the IsObjectId check used by
        // GetCompactMeasurement, so a null or malformed id is handled by the ObjectId
        // constructor rather than yielding an empty result.
        ObjectId bundleObjectId = new ObjectId(measurementBundleId);
        ILiteQueryableAsync<BsonDocument> queryable = collection.Query().Where("$.bundleId = @0", bundleObjectId);
        queryable = ApplyFieldFilters(queryable, filters);

        // Rows are ordered only when the sort index exists; otherwise they come unsorted and
        // ascending has no effect.
        if (hasSortIndex && !string.IsNullOrWhiteSpace(metricId))
        {
            string sortFieldPath = FieldPath(metricId);
            queryable = ascending ? queryable.OrderBy(sortFieldPath) : queryable.OrderByDescending(sortFieldPath);
        }

        ILiteQueryableAsyncResult<BsonDocument> paginatedQuery = queryable;
        // A negative skip applies no offset, and a limit of zero or less applies no limit.
        if (skip >= 0)
        {
            paginatedQuery = paginatedQuery.Offset(skip);
        }
        if (limit > 0)
        {
            paginatedQuery = paginatedQuery.Limit(limit);
        }

        // The fallback counter starts at the page offset, so generated indices continue across
        // pages. For example, with skip 50 the first row without an "_index" value gets 50 and the
        // next gets 51.
        int index = skip < 0 ? 0 : skip;

        List<BsonDocument> documents = await paginatedQuery.ToListAsync();
        foreach (BsonDocument document in documents)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            CompactMeasurement? converted = CompactMeasurementConverter.Convert(document, cancellationToken);
            if (converted == null)
            {
                continue;
            }

            // Only a boxed int under "_index" is used; any other type falls back to the counter,
            // which advances only when it is used.
            converted.Index = converted.Meta.FirstOrDefault(static item => item.MetricId == "_index")?.Value as int? ?? index++;
            // Name is the string form of the "name" meta value, or null when the row has none.
            converted.Name = converted.Meta.FirstOrDefault(static item => item.MetricId == "name")?.Value?.ToString();
            yield return converted;
        }
    }

    /// <summary>
    /// Returns a single measurement by bundle id and measurement id.
    /// </summary>
    /// <param name="vaultId">The vault id to scope the request.</param>
    /// <param name="bundleId">The bundle id to match.</param>
    /// <param name="id">The measurement id to match.</param>
    /// <returns>The converted measurement or null when bundleId or id is not a valid object id or they do not match a document.</returns>
    public async Task<CompactMeasurement?> GetCompactMeasurement(string vaultId, string bundleId, string id)
    {
        // Either id failing the format check returns null rather than throwing.
        if (!IsObjectId(bundleId) || !IsObjectId(id))
        {
            return null;
        }

        ILiteCollectionAsync<BsonDocument> collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        // Both the bundle and the row id must match, so a valid id from another bundle returns no
        // row.
        return Database.Lite.Converters.CompactMeasurementConverter.Convert(await collection.FindOneAsync(doc => doc["bundleId"].AsObjectId == new ObjectId(bundleId) && doc["_id"].AsObjectId == new ObjectId(id)), default);
    }

    public async Task<int> GetCompactMeasurementCount(string vaultId, string? measurementBundleId, IReadOnlyCollection<CompactFieldFilter>? filters = null,
        CancellationToken cancellationToken = default)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        
        // Without filters, a direct count by bundle is enough; with filters, the bundle condition
        // and each filter are applied as separate Where clauses.
        if(filters == null || filters.Count == 0)
            return await collection.CountAsync(dto => dto["bundleId"].AsObjectId == new ObjectId(measurementBundleId));
        
        return await ApplyFieldFilters(collection
                .Query()
                .Where($"$.bundleId = @0", new ObjectId(measurementBundleId)), filters)
            .CountAsync();
    
    }
    
    public async Task<(MeasurementComponent, MeasurementMeta)> GetMeasurementWithMeta(string vaultId, 
        string sourceIdentifier, bool loadFiles = false)
    {
        // Finds the meta by source identifier, then loads the component through the meta's
        // measurement identifier; a missing component throws EntryNotFoundException.
        var measurementMeta = await GetMeasurementMetaBySourceIdentifier(vaultId, sourceIdentifier: sourceIdentifier);

        var measurement = await GetMeasurement(vaultId, measurementMeta.MeasurementIdentifier, loadFiles: loadFiles);

        return (measurement, measurementMeta);
    }
    
    public async Task<MeasurementMeta> GetMeasurementMetaById(string vaultId, string measurementId)
    {
        var collection = await GetMeasurementsMetaCollection(vaultId);
        var objectId = new ObjectId(measurementId);
        // Matches on the component's ObjectId and throws when no meta exists, unlike
        // GetMeasurementMeta, which returns null.
        var metaLiteDto = await collection.FindOneAsync(predicate => predicate.MeasurementObjectId == objectId);

        if (metaLiteDto == null)
            throw new EntryNotFoundException();

        var metaGenericDto = new MeasurementMetaGenericDto
        {
            MeasurementIdentifier = metaLiteDto.MeasurementIdentifier,
        };

        return GenericDtoConverters.ToEntity(metaGenericDto.Apply(metaLiteDto));
    }
    
    public async Task<Vault> GetVaultById(string vaultId, string ownerId)
    {
        var vaultsDatabase = GetVaultsCollection();
        var objectId = new ObjectId(vaultId);
        // Strict lookup by object id and owner, without the name and identifier fallbacks of
        // GetVault; a miss throws.
        var vaultLiteDto = await vaultsDatabase.FindOneAsync(predicate => predicate.ObjectId == objectId && predicate.Owner == ownerId);

        if (vaultLiteDto == null)
            throw new EntryNotFoundException();

        var metaGenericDto = new VaultGenericDto
        {
            Owner = vaultLiteDto.Owner,
        };

        return GenericDtoConverters.ToEntity(metaGenericDto.Apply(vaultLiteDto));
    }

    private async Task LoadFiles(string vaultId, MeasurementComponentLiteDto dto)
    {
        // Because we are not keeping the files in the database, we need to attach the binary here
        if (dto.Components != null && dto.Components.Count > 0)
        {
            var newChildren = new List<MeasurementComponentLiteDto>();
            foreach (var measurementComponent in dto.Components)
            {
                var data = measurementComponent.Data;

                if (data is FileReferenceDataGenericDto fileReference)
                {
                    // The bytes are loaded from the storage service, and the child is rebuilt as a
                    // BinaryFile carrying the reference's name, MIME type, metadata and hash.
                    var binaryData = GenericDtoConverters.ToGenericDto(new FileBinaryData
                    {
                        BinaryData = await fileStorageService.LoadFile(vaultId, fileReference.FileIdentifier, fileReference.HashData?.ToEntity()),
                        FileIdentifier = fileReference.FileIdentifier,
                        Filename = fileReference.Filename,
                        MimeType = fileReference.MimeType,
                        Metadata = fileReference.Metadata?.ToEntity(),
                        HashData = fileReference.HashData?.ToEntity(),
                    });
                    newChildren.Add(measurementComponent with
                    {
                        Type = MeasurementTypes.BinaryFile,
                        Data = binaryData
                    });
                }
                else
                {
                    newChildren.Add(measurementComponent);
                }

                if (measurementComponent.Components?.Count > 0)
                {
                    // Recursing into the original child still updates its replacement, because
                    // with makes a shallow copy that shares the same Components list, which this
                    // call clears and refills in place.
                    await LoadFiles(vaultId, measurementComponent);
                }
            }

            // The list is refilled in place, so anyone holding this DTO sees the loaded children.
            dto.Components.Clear();
            dto.Components.AddRange(newChildren);
        }
    }

    /// <summary>
    /// Page size for both document passes of the orphan scan.
    /// </summary>
    private const int OrphanScanBatchSize = 256;

    /// <summary>
    /// Finds compact rows, measurements and stored files that are no longer referenced, optionally deleting them.
    /// </summary>
    public async Task<OrphanScanResult> ScanForOrphansAsync(string vaultId, bool deleteOrphans, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // A compact row is live only if its bundle still exists, so every bundle id is collected
        // first.
        var bundlesCollection = await GetMeasurementBundlesCollection(vaultId);
        var bundles = await bundlesCollection.Query().ToListAsync();
        var liveBundleIds = bundles
            .Where(bundle => bundle.ObjectId != null)
            .Select(bundle => bundle.ObjectId)
            .ToHashSet();

        var compactCollection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var measurementsCollection = GetMeasurementsCollectionAsBson(vaultId);
        var metaCollection = GetMeasurementsMetaCollectionAsBson(vaultId);

        var compactCount = await compactCollection.CountAsync();
        var measurementCount = await measurementsCollection.CountAsync();
        // The progress denominator is both document counts together, kept at least 1 so an empty
        // vault does not divide by zero. For example, 300 rows and 100 components give 256/400 =
        // 0.64 after the first page.
        var totalDocuments = Math.Max(1, compactCount + measurementCount);
        var processedDocuments = 0;

        void ReportProgress()
        {
            progress?.Report((double)processedDocuments / totalDocuments);
        }

        var liveMeasurementIds = new HashSet<ObjectId>();
        var referencedFileIds = new HashSet<string>();
        var orphanCompactIds = new List<ObjectId>();
        long orphanCompactBytes = 0L;
        var offset = 0;

        // Cancellation ends the loop, and the ThrowIfCancellationRequested after it then throws.
        while (!cancellationToken.IsCancellationRequested)
        {
            var batch = await compactCollection.Query().Offset(offset).Limit(OrphanScanBatchSize).ToListAsync();
            if (batch.Count == 0)
                break;

            offset += batch.Count;
            foreach (var document in batch)
            {
                var id = document["_id"].AsObjectId;
                if (liveBundleIds.Contains(document["bundleId"].AsObjectId))
                {
                    // A full component shares its id with its compact row, so a live row makes the
                    // component with that id live too.
                    liveMeasurementIds.Add(id);
                    CollectCompactFileIds(document, referencedFileIds);
                }
                else
                {
                    orphanCompactIds.Add(id);
                    orphanCompactBytes += GetDocumentBytes(document);
                }

                processedDocuments++;
            }

            ReportProgress();
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Compact orphans are deleted only after the pass, so the offset paging above never
        // skipped a row.
        if (deleteOrphans)
        {
            foreach (var id in orphanCompactIds)
                await compactCollection.DeleteAsync(id);
        }

        var orphanMeasurementCount = 0;
        long orphanMeasurementBytes = 0L;
        offset = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            var batch = await measurementsCollection.Query().Offset(offset).Limit(OrphanScanBatchSize).ToListAsync();
            if (batch.Count == 0)
                break;

            var batchOrphans = new List<ObjectId>();
            foreach (var document in batch)
            {
                var id = document["_id"].AsObjectId;
                // A component counts as live only when a row in a live bundle shares its id; any
                // other component, including one with no compact row at all, is reported as an
                // orphan.
                if (liveMeasurementIds.Contains(id))
                {
                    CollectComponentFileIds(document, referencedFileIds);
                }
                else
                {
                    batchOrphans.Add(id);
                    orphanMeasurementCount++;
                    orphanMeasurementBytes += GetDocumentBytes(document);
                    // The size of an orphan includes its meta record, which is deleted along with
                    // it.
                    orphanMeasurementBytes += await GetMetaDocumentBytes(vaultId, id.ToString());
                }

                processedDocuments++;
            }

            ReportProgress();

            if (deleteOrphans)
            {
                foreach (var orphanId in batchOrphans)
                {
                    await metaCollection.DeleteManyAsync(BsonExpression.Create("$.mId = @0", orphanId.ToString()));
                    await measurementsCollection.DeleteAsync(orphanId);
                }

                // Deleted orphans shift later documents forward, so the offset advances only past
                // the survivors. For example, a page of 256 with 56 orphans deleted moves the
                // offset by 200.
                offset += batch.Count - batchOrphans.Count;
            }
            else
            {
                offset += batch.Count;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Files referenced from these record collections are added to the referenced set, so
        // cleanup keeps them; each collection is loaded whole.
        var recordCollectionNames = new[] { "parts_" + vaultId, "job_templates_" + vaultId, "jobs_" + vaultId };
        foreach (var collectionName in recordCollectionNames)
        {
            var records = await database.GetCollection(collectionName, BsonAutoId.ObjectId).Query().ToListAsync();
            foreach (var record in records)
                CollectRecordFileIds(record, referencedFileIds);
        }

        cancellationToken.ThrowIfCancellationRequested();

        var orphanFileCount = 0;
        long orphanFileBytes = 0L;
        // Any stored file absent from the referenced set is an orphan; when cleaning up, it is
        // deleted while the enumeration continues.
        await foreach (var file in fileStorageService.EnumerateFiles(vaultId).WithCancellation(cancellationToken))
        {
            if (referencedFileIds.Contains(file.Identifier))
                continue;

            orphanFileCount++;
            orphanFileBytes += file.SizeBytes;
            if (deleteOrphans)
                await fileStorageService.DeleteFile(vaultId, file.Identifier);
        }

        // Progress is set to complete, because the record and file passes are not part of the
        // document count.
        progress?.Report(1d);

        return new OrphanScanResult
        {
            CompactRowCount = orphanCompactIds.Count,
            CompactRowBytes = orphanCompactBytes,
            MeasurementCount = orphanMeasurementCount,
            MeasurementBytes = orphanMeasurementBytes,
            FileCount = orphanFileCount,
            FileBytes = orphanFileBytes
        };
    }

    public async Task<IEnumerable<MeasurementComponent>> GetMeasurements(string vaultId, int skip, int limit, DateTimeOffset startTime, DateTimeOffset endTime, bool loadFiles = false)
    {
        var collection = await GetMeasurementsCollection(vaultId);
        // Filters by the numeric source timestamp, both ends inclusive, without ordering, so pages
        // follow the collection's scan order.
        var dtos = (await collection
            .Query()
            .Where(predicate => (predicate.SourceTimestampNumeric >= startTime.ToNumeric()) &&
                                    (predicate.SourceTimestampNumeric <= endTime.ToNumeric())
            ).Skip(skip).Limit(limit)
            .ToListAsync()).Where(dto => dto != null);
        var entries = dtos as MeasurementComponentLiteDto[] ?? dtos.ToArray();

        if (entries is null) throw new EntryNotFoundException();

        if (loadFiles)
        {
            // The spread copies the array but not the DTOs, so LoadFiles changes reach the
            // conversion below.
            entries = [.. entries];
            foreach (var dto in entries)
            {
                await LoadFiles(vaultId, dto);
            }
        }


        // The conversion is deferred and runs each time the result is enumerated.
        var converted = entries.Select(dto => dto.ToGenericDto().ToEntity());
        return converted;
    }

    public async Task<IEnumerable<MeasurementMeta>> GetMeasurementsMeta(string vaultId, int skip, int limit, DateTimeOffset startTime, DateTimeOffset endTime)
    {
        var collection = await GetMeasurementsMetaCollection(vaultId);
        // Same inclusive source-timestamp range as GetMeasurements, run against meta records.
        var dtos = (await collection
            .Query()
            .Where(predicate => (predicate.SourceTimestampNumeric >= startTime.ToNumeric()) &&
                                    (predicate.SourceTimestampNumeric <= endTime.ToNumeric())
            ).Skip(skip).Limit(limit)
            .ToListAsync()).Where(dto => dto != null);
        var entries = dtos as MeasurementMetaLiteDto[] ?? dtos.ToArray();

        if (entries is null) throw new EntryNotFoundException();


        var converted = entries.Select(dto => new MeasurementMetaGenericDto { MeasurementIdentifier = dto.MeasurementIdentifier }
            .Apply(dto)
            .ToEntity());

        return converted;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<string>> SetCategoryAssignment(
        string vaultId,
        IReadOnlyCollection<string> measurementIds,
        string categoryId,
        string metaFieldKey,
        string? instanceId,
        string? instanceName,
        ProvenancePerson? changedBy = null)
    {
        // One local-time stamp with offset is shared by every change in this call. For each id,
        // the compact row and the meta record are updated independently, and the returned set
        // holds the bundle ids of the rows changed, not measurement ids.
        var stamp = System.DateTimeOffset.Now;
        var idFieldKey = Jalsavo.DataVault.Entities.Business.Categories.CategoryFields.IdFieldKey(categoryId);
        var rawCollection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var metaCollection = await GetMeasurementsMetaCollection(vaultId);
        var changedIds = new HashSet<string>();

        foreach (var id in measurementIds)
        {
            // A malformed id throws here, before either document is read.
            var objectId = new LiteDB.ObjectId(id);
            var doc = await rawCollection.FindByIdAsync(objectId);
            if (doc is not null)
            {
                // Capture prior value for provenance.
                var oldValue = doc.TryGetValue(metaFieldKey, out var oldStored) && oldStored.IsString
                    ? oldStored.AsString : null;

                // Update (or remove) the metaFieldKey value.
                if (instanceId is null)
                {
                    // A null instanceId clears the assignment by removing both the name and the id
                    // field.
                    doc.Remove(metaFieldKey);
                    doc.Remove(idFieldKey);
                }
                else
                {
                    // A null instance name is stored as an empty string, so the row still carries
                    // a name field.
                    doc[metaFieldKey] = instanceName ?? "";
                    doc[idFieldKey] = instanceId;
                }

                // Provenance compares names only. For example, moving a row between two instances
                // that are both named "A" records no change, although the stored id changes.
                var newValue = instanceId is null ? null : (instanceName ?? "");

                // Record provenance change if changedBy is non-null and value changed.
                if (changedBy is not null && oldValue != newValue)
                {
                    RecordChange(
                        doc,
                        ProvenanceFields.Change(changedBy, stamp, metaFieldKey, oldValue, newValue),
                        changedBy,
                        stamp);
                }

                await rawCollection.UpdateAsync(doc);

                // Collecting the bundle of each changed row gives callers one entry per affected
                // bundle.
                var bundleIdString = ((LiteDB.ObjectId)doc["bundleId"]).ToString();
                changedIds.Add(bundleIdString);
            }

            // Also update the MeasurementMetaLiteDto if present.
            var metaDto = await metaCollection.FindOneAsync(item => item.MeasurementObjectId == objectId);
            if (metaDto is not null)
            {
                // A missing map is created when needed, and an emptied one is stored as null, in
                // the same form ClearCategoryInstanceAssignments uses.
                var assignments = metaDto.CategoryAssignments ?? new Dictionary<string, string>();
                if (instanceId is null)
                {
                    assignments.Remove(categoryId);
                }
                else
                {
                    assignments[categoryId] = instanceId;
                }
                metaDto.CategoryAssignments = assignments.Count == 0 ? null : assignments;
                await metaCollection.UpdateAsync(metaDto.ObjectId, metaDto);
            }
        }
        return changedIds;
    }

    #region Support Methods

    /// <summary>
    /// Walks the components tree (recursively), persisting any FileBinaryData through the file storage
    /// and rewriting the entry as a <see cref="FileReferenceData"/> pointing at the stored file.
    /// </summary>
    /// <param name="vaultId">The vault id.</param>
    /// <param name="dto">The component with its sub-components.</param>
    /// <returns>Identifiers of the FileReferenceData entries created for the direct sub-components.</returns>
    private async Task<List<string>> StoreFiles(string vaultId, MeasurementComponentGenericDto dto)
    {
        // A component without children has nothing to store, and an empty list is returned.
        if (dto.Components == null || dto.Components.Count == 0)
            return new List<string>();

        var createdIdentifiers = new List<string>();
        var newComponents = new List<MeasurementComponentGenericDto>();

        foreach (var component in dto.Components)
        {
            if (component.Data is FileBinaryDataGenericDto fb)
            {
                // A missing MIME type is stored as application/octet-stream; the child then takes
                // its MIME type and hash from what storage returned, while the filename and
                // metadata come from the original payload.
                var stored = (await fileStorageService.StoreFile(vaultId, fb.BinaryData, fb.MimeType ?? "application/octet-stream")).Item1;

                var reference = new FileReferenceData
                {
                    FileIdentifier = stored.Identifier,
                    Filename = fb.Filename,
                    MimeType = stored.MimeType,
                    Metadata = fb.Metadata?.ToEntity(),
                    HashData = stored.Hash,
                };
                var referenceDto = reference.ToGenericDto();

                newComponents.Add(component with { Type = MeasurementTypes.FileReference, Data = referenceDto });
                // Only ids created for direct children are returned; the result of the nested
                // recursion is discarded.
                createdIdentifiers.Add(reference.FileIdentifier);
            }
            else
            {
                newComponents.Add(component);
            }

            if (component.Components?.Count > 0)
            {
                // As in LoadFiles, the with-copy shares this child's Components list, so the
                // in-place rewrite done by the recursion also reaches the replacement.
                await StoreFiles(vaultId, component);
            }
        }

        // Clearing and refilling the existing list, instead of assigning a new one, lets callers
        // holding this DTO see the references in place of the bytes.
        dto.Components.Clear();
        dto.Components.AddRange(newComponents);
        return createdIdentifiers;
    }

    #endregion

    #region Lifecycle Methods
    #endregion

    #region Interface Methods
    #endregion
}
