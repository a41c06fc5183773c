using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Base.Helpers;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.DataVault.Entities.Helpers;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;
using CompactRow = Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement;
using CompactFilter = Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactFieldFilter;
using CompactOp = Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactFieldFilterOperator;
using CompactValueKind = Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactFieldValueType;
using DistinctColumnValues = Jalsavo.DataVault.Entities.Business.CompactMeasurement.DistinctFieldValues;

namespace Database.Lite.Services;

public partial class MeasurementsLiteDbService : IMeasurementsDbService
{
    // ------------------------------------------------------------ compact rows

    private ILiteCollectionAsync<BsonDocument> GetMeasurementsCollectionAsBson(string vaultId)
        => ix.GetCollection($"measurements_{vaultId}", BsonAutoId.ObjectId);

    // Filter values arrive as strings; numbers and booleans are matched by their native
    // BSON type rather than as strings.
    private static BsonValue ToBsonValue(string value, CompactValueKind valueType)
    {
        switch (valueType)
        {
            // A value that does not parse falls through to the string case. For example, "1.5"
            // with the Number kind becomes the double 1.5, while "abc" stays "abc".
            case CompactValueKind.Number when double.TryParse(value, NumberStyles.Any,
                CultureInfo.InvariantCulture, out var number):
                return number;
            // bool.TryParse accepts only "true" or "false", ignoring case.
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
            // Cancellation stops the scan early and returns whatever has been gathered so far,
            // without throwing.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            var value = doc.TryGetValue("v", out var v) ? v : BsonValue.Null;
            if (value.IsNull)
            {
                hasBlanks = true;
                continue;
            }

            // Values are deduplicated by their string form. For example, the number 1 and the
            // string "1" count as one value, and only the first one seen is kept.
            if (!seen.Add(value.RawValue?.ToString() ?? value.ToString()))
            {
                continue;
            }

            // Once the limit is reached, the loop keeps reading so it can still detect blanks. Any
            // further new distinct value only sets the truncated flag.
            if (values.Count >= limit)
            {
                truncated = true;
                continue;
            }

            values.Add(value.RawValue!);
        }

        return new DistinctColumnValues(values, hasBlanks, truncated);
    }

    public async IAsyncEnumerable<CompactRow> FindCompactMeasurementsForColumn(string vaultId,
        string measurementBundleId, string metricId, bool ascending, int skip, int limit,
        IReadOnlyCollection<CompactFilter>? filters = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var bundle = new ObjectId(measurementBundleId);

        var whereClauses = new List<string> { "$.bundleId = @0" };
        var parameters = new List<BsonValue> { bundle };
        if (filters is { Count: > 0 })
        {
            foreach (var filter in filters)
            {
                // Filters compare against the cell's ".value" subfield. Distinct values, by
                // contrast, are read from the whole field.
                var path = $"{FieldPath(filter.Key)}.value";
                var parameter = ToBsonValue(filter.Value, filter.ValueType);
                switch (filter.Operator)
                {
                    case CompactOp.Equal:
                        // Parameter placeholders are numbered by the current list size. "@0" is
                        // taken by the bundle id, so the first filter becomes "@1", and the clause
                        // and its value must be added together to stay aligned.
                        whereClauses.Add($"{path} = @{parameters.Count}");
                        parameters.Add(parameter);
                        break;
                    case CompactOp.NotEqual:
                        whereClauses.Add($"{path} != @{parameters.Count}");
                        parameters.Add(parameter);
                        break;
                    case CompactOp.Contains:
                        // Contains is a case-insensitive substring match on the string form of the
                        // value. The typed parameter is ignored and the raw filter text is
                        // lowercased instead.
                        whereClauses.Add($"CONTAINS(LOWER(TOSTRING({path})), @{parameters.Count})");
                        parameters.Add(filter.Value.ToLowerInvariant());
                        break;
                    default:
                        // Any operator not listed falls back to a not-equal comparison.
                        whereClauses.Add($"{path} != @{parameters.Count}");
                        parameters.Add(parameter);
                        break;
                }
            }
        }

        // All clauses are combined with AND, so every filter must match.
        var query = collection.Query().Where(string.Join(" and ", whereClauses), parameters.ToArray());
        query = ascending
            ? query.OrderBy($"{FieldPath(metricId)}.value")
            : query.OrderByDescending($"{FieldPath(metricId)}.value");

        // Project to just the numeric cell value so each payload is a few dozen bytes.
        var projected = query.Select($"{{ id: $._id, v: {FieldPath(metricId)}.value }}");

        var nullDoc = new BsonDocument();
        // Skip and limit are applied after ordering, which makes paging stable only within that
        // sort order.
        foreach (var doc in await projected.Skip(skip).Limit(limit).ToListAsync())
        {
            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            var id = doc.TryGetValue("id", out var idValue) ? idValue.AsObjectId.ToString() : string.Empty;
            // A row without the metric value is passed as an empty document rather than null.
            var value = NumericValue.From(
                doc.TryGetValue("v", out var valueValue) ? valueValue : nullDoc);
            yield return new CompactRow(id, value);
        }
    }

    public async Task<CompactRow> GetCompactMeasurement(string vaultId, string bundleId, string id)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var row = await collection.FindByIdAsync(new ObjectId(id));
        // A row that belongs to a different bundle is reported as not found, the same as a missing
        // id.
        if (row == null || !row["bundleId"].AsObjectId.Equals(new ObjectId(bundleId)))
        {
            throw new EntryNotFoundException();
        }

        return BsonToCompactMapper.ToCompactEntity(row);
    }

    // ------------------------------------------------------------------ measurements

    public async Task<MeasurementComponent> GetMeasurement(string vaultId, string measurementId, bool loadFiles)
    {
        var collection = await GetMeasurementsCollection(vaultId);

        var measurementLiteDto = await collection.FindByIdAsync(new ObjectId(measurementId));
        if (measurementLiteDto == null)
        {
            throw new EntryNotFoundException();
        }

        if (loadFiles)
        {
            await LoadFiles(vaultId, measurementLiteDto);
        }

        return measurementLiteDto.ToGenericDto().ToEntity();
    }

    public async Task<MeasurementComponent?> GetMeasurementBySourceIdentifier(string vaultId,
        string sourceIdentifier,
        bool loadFiles)
    {
        var collection = await GetMeasurementsCollection(vaultId);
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

    public async Task<(MeasurementComponent measurementComponent, MeasurementMeta meta)>
        GetMeasurementAndMeta(string vaultId, string measurementId, bool loadFiles)
    {
        var measurementComponent = await GetMeasurement(vaultId, measurementId, loadFiles);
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
            
        // The meta is looked up by the identifier of the found component, not by the source
        // identifier.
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
            // The list is materialized so that files are loaded into the same instances that are
            // returned below.
            dtos = dtos.ToList();
            foreach (var dto in dtos)
            {
                await LoadFiles(vaultId, dto);
            }
        }

        return dtos.Select(dto => dto.ToGenericDto().ToEntity());
    }

    public async Task<IEnumerable<MeasurementComponent>> SearchMeasurements(string vaultId, DateTimeOffset startTime,
        DateTimeOffset endTime, bool loadFiles, int skip, int limit)
    {
        var collection = await GetMeasurementsCollection(vaultId);

        // Compare ms-epoch integers rather than DateTime values.
        var startUnix = startTime.ToUnixTimeMilliseconds();
        var endUnix = endTime.ToUnixTimeMilliseconds();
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

    public async Task DeleteMeasurement(string vaultId, string measurementIdentifier)
    {
        // Files are deleted before the measurement and its metas. Every meta that points at the
        // measurement is removed, not only the first.
        await DeleteFilesForComponent(vaultId, measurementIdentifier);
        
        var collection = ix.GetCollection<MeasurementComponentLiteDto>("measurements_" + vaultId);
        await collection.DeleteAsync(new ObjectId(measurementIdentifier));
        
        var metaCollection = ix.GetCollection<MeasurementMetaLiteDto>("mmeta_" + vaultId);
        Expression<Func<MeasurementMetaLiteDto, bool>> lookupExpression = m =>
            m.MeasurementIdentifier == measurementIdentifier;
        var metas = await metaCollection.Query().Where(lookupExpression).ToListAsync();
        foreach (var meta in metas)
        {
            await metaCollection.DeleteAsync(meta.ObjectId);
        }
    }

    public async Task DeleteMeasurements(string vaultId,
        Expression<Func<MeasurementMeta, bool>> predicate)
    {
        var dtoExpression = predicate.ConvertBooleanExpression<MeasurementMeta, MeasurementMetaLiteDto>();
        await DeleteMeasurementsByMetaPredicate(vaultId, dtoExpression);
    }

    public async Task DeleteAllMeasurements(string vaultId)
    {
        await DeleteMeasurementsByMetaPredicate(vaultId, dto => true);
    }

    public async Task DeleteAllMeasurementsInModule(string vaultId, string moduleId)
    {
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
                // Measurements are looked up by the meta's object id. File references are
                // collected before the delete, because afterwards the document is gone.
                var measurementDto = await measurementsCollection.FindByIdAsync(metaDto.MeasurementObjectId);
                if (measurementDto != null)
                {
                    CollectFileReferences(measurementDto.ToGenericDto(), candidates);
                    await measurementsCollection.DeleteAsync(measurementDto.ObjectId);
                }

                // The meta is deleted even when its measurement is already gone. Without this, the
                // meta would match the predicate on every pass and the loop would never end.
                await metaCollection.DeleteAsync(metaDto.ObjectId);
            }
        }

        // Purging runs once, after every page is done, so each file id is checked against whatever
        // measurements remain. The candidate set only holds ids taken from deleted measurements.
        await PurgeUnreferencedFiles(vaultId, candidates);
    }

    public void AddCustomSerialization<TValue>(Func<object, string> serializeFunction,
        Func<string, object> deserializeFunction)
    {
        TypeSerializationHelper.AddCustomSerialization<TValue>(serializeFunction, deserializeFunction);
    }

    public void AddCustomSerializationByTypeName(string typeName, Func<object, string> serializeFunction,
        Func<string, object> deserializeFunction)
    {
        TypeSerializationHelper.AddCustomSerializationByTypeName(typeName, serializeFunction, deserializeFunction);
    }

    [GeneratedRegex("[^a-z-]")]
    private static partial Regex TagAlienCharactersRegex();

    public async Task<MeasurementMeta> UpdateMeasurementMeta(string vaultId, MeasurementMeta updatedMeta)
    {
        var measurementIdentifier = updatedMeta.MeasurementIdentifier;
        // An empty id is rejected before any lookup. The lookup that follows throws when no meta
        // exists.
        if (string.IsNullOrEmpty(measurementIdentifier))
        {
            throw new VaultException("Unable to update meta, measurement ID is empty.");
        }

        var existingMeta = await GetMeasurementMeta(vaultId, measurementIdentifier);
        // The stored meta keeps its own identifier, so the update targets the existing record even
        // if the caller passed a different or empty one.
        var newMeta = updatedMeta with { Identifier = existingMeta.Identifier };

        var dto = new MeasurementMetaLiteDto(newMeta.ToGenericDto())
        {
            MeasurementIdentifier = existingMeta.MeasurementIdentifier
        };
        var metaCollection = await GetMeasurementsMetaCollection(vaultId);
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
        if (string.IsNullOrEmpty(updatedMeasurementComponent.Identifier))
        {
            throw new VaultException("Unable to update meta, measurement ID is empty.");
        }

        var dto = updatedMeasurementComponent.ToGenericDto();

        // Files are stored before the document is built, so the saved file ids end up in the
        // persisted component and in the returned entity.
        await StoreFiles(vaultId, dto);

        var liteDto = new MeasurementComponentLiteDto(dto)
        {
            Type = dto.Type, Timestamp = DateTimeOffset.UtcNow
        };

        var collection = await GetMeasurementsCollection(vaultId);
        // The stored version is read before the update so its file ids can become purge
        // candidates. Files the new version still references must survive the purge that follows.
        var existing = await collection.FindByIdAsync(liteDto.ObjectId);
        var candidates = new HashSet<string>();
        if (existing != null)
        {
            CollectFileReferences(existing.ToGenericDto(), candidates);
        }

        // When the update fails, the method throws before the purge. The old files stay because
        // the old document may still reference them.
        var updated = await collection.UpdateAsync(liteDto.ObjectId, liteDto);
        if (!updated)
        {
            throw new VaultException(
                "Unable to update measurement for measurement ID " + updatedMeasurementComponent.Identifier + ".");
        }

        await PurgeUnreferencedFiles(vaultId, candidates);
        return liteDto.ToGenericDto().ToEntity();
    }
    
    // -- measurement storage info (document + file bytes) --

    private ILiteCollectionAsync<BsonDocument> GetMeasurementsMetaCollectionAsBson(string vaultId)
        => ix.GetCollection($"mmeta_{vaultId}", BsonAutoId.ObjectId);

    /// <inheritdoc />
    public async IAsyncEnumerable<MeasurementStorageInfo> EnumerateMeasurementStorageInfos(string vaultId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        // Only measurements that have a compact row are enumerated. Components without a row are
        // never reported here.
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
        // The compact row shares its id with the measurement, so one id finds both the row and the
        // preserved source component.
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

        // A set is used so a file referenced twice is counted and sized only once.
        var fileIds = new HashSet<string>();
        var documentBytes = GetDocumentBytes(full);
        CollectComponentFileIds(full, fileIds);
        // Document bytes are the component plus, if one exists, its meta. For example, a 400-byte
        // component and a 120-byte meta give 520.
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
        var bundleId = compactDocument["bundleId"].AsObjectId;
        var id = compactDocument["_id"].AsObjectId;
        
        var documentBytes =  GetDocumentBytes(compactDocument);
        var fileIds = new HashSet<string>();
        CollectCompactFileIds(compactDocument, fileIds);

        // The row plus, for an imported measurement, its preserved source component.
        var full = await GetMeasurementsCollectionAsBson(vaultId).FindByIdAsync(id);
        if (full != null)
        {
            documentBytes += GetDocumentBytes(full);
            CollectComponentFileIds(full, fileIds);
        }

        // The meta is matched by its "mId" field. Only the first match is counted, and a missing
        // meta adds 0.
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
        var document = await collection.Query()
            .Where("$.mId = @0", measurementId)
            .Limit(1)
            .FirstOrDefaultAsync();
        return document is null ? 0 : GetDocumentBytes(document);
    }

    /// <summary>The BSON byte size a document occupies -- its serialized form matches
    /// what LiteDB persists on disk for the record.</summary>
    private static long GetDocumentBytes(BsonDocument document) => BsonSerializer.Serialize(document).Length;
}
