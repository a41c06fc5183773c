/*
 * Reads a vault's compact-measurement documents through LiteDB and returns them as async streams
 * of measurements, search results, or lists of distinct values and ids. Most methods get the
 * vault's collection from GetCompactMeasurementsCollectionAsBson, page or sort it by $.bundleId
 * with skip and limit, and then convert or scan each BsonDocument. Search builds a LiteDB
 * path-expression string in BuildCategoryMatchQuery and GetStageFilters, where Escape and
 * ToLiteral turn field names and values into quoted literals. GetCompactMeasurements walks daily
 * storage segments one day at a time and keeps its skip and limit counters across days. GetValues
 * and GetOldValues collect distinct scalar meta values; GetValues de-duplicates through
 * WriteToSet.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Database.Lite.Converters;
using Database.Lite.Extensions;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.DataVault.Entities.Functions.CompactMeasurements;
using Jalsavo.DataVault.Entities.Functions.Measurements;
using Jalsavo.Vault.Database;
using AntiSplit = Jalsavo.DataVault.Entities.Business.Storage.AntiSplit;
using CompactTag = Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactTag;

namespace Database.Lite.Services;

public partial class MeasurementsLiteDbService : IMeasurementsDbService
{
    /// <summary>
    /// Streams every document in the vault's collection as a MeasurementStorageInfo built by
    /// BuildStorageInfo. It pages with Offset in batches of 256 until a query returns an empty
    /// batch. Cancellation ends the stream quietly and does not throw.
    /// </summary>
    public async IAsyncEnumerable<MeasurementStorageInfo> GetMeasurements(
        string vaultId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        const int batchSize = 256;
        // The offset grows by the real batch size. For example, batches of 256, 256 and 10 leave
        // the offset at 522, and the next query then comes back empty and stops the loop.
        var offset = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            var batch = await collection.Query()
                .Offset(offset)
                .Limit(batchSize)
                .ToListAsync();

            if (batch.Count == 0)
                break;

            offset += batch.Count;

            foreach (var doc in batch)
            {
                // This break only leaves the foreach. The while condition then sees the same
                // cancelled token and ends the outer loop.
                if (cancellationToken.IsCancellationRequested)
                    break;

                yield return await BuildStorageInfo(vaultId, doc);
            }
        }
    }

    /// <summary>
    /// Yields nothing when BuildCategoryMatchQuery returns null, which happens when no product id
    /// can be found. Matches are sorted by $.bundleId ascending, and every matching document is
    /// loaded into memory before the first item is yielded.
    /// </summary>
    public async IAsyncEnumerable<CompactMeasurement> Search(
        string vaultId,
        IReadOnlyCollection<CompactFieldMatch> matches, 
        IReadOnlyCollection<BundleDefaultMatch> defaultMatches, int skip, int limit,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var query = BuildCategoryMatchQuery(matches, defaultMatches);

        if (query == null)
            yield break;

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        
        // Item1 is the expression text and Item2 holds its parameters, with the product id as @0.
        // A negative skip is clamped to 0.
        var documents = collection.Query()
            .Where(query.Value.Item1, query.Value.Item2)
            .OrderBy("$.bundleId", (int)Query.Ascending)
            .Offset(Math.Max(skip, 0));
        
        // A limit of 0 or less means no limit is applied.
        if (limit > 0)
            documents = documents.Limit(limit);
        
        var result = await documents.ToListAsync();

        foreach (var doc in result)
        {
            if (cancellationToken.IsCancellationRequested)
                break;
            
            var item = Converters.CompactMeasurementConverter.Convert(doc, cancellationToken);

            // The converter can return null for a document. Such documents are skipped, so fewer
            // than limit items may be yielded.
            if (item != null)
            {
                // Index is read from the "index" meta entry only when that value is a boxed int;
                // any other type, or a missing entry, gives 0. Name is null when there is no
                // "name" entry.
                item.Index = item.Meta.FirstOrDefault(x => x.Key.Equals("index"))?.Value as int? ?? 0;
                item.Name = item.Meta.FirstOrDefault(x => x.Key.Equals("name"))?.Value?.ToString();
                
                yield return item;
            }
        }
    }

    /// <summary>
    /// Yields measurements for one metric over the day range given by the query's TimestampFrom and
    /// TimestampTo, inclusive of both ends. The counter i counts every converted or unconverted
    /// document seen across all days. The counter item counts those past skip, and the stream stops
    /// once item reaches limit. For example, with skip=2 and limit=3, documents 1 and 2 are passed
    /// over and documents 3, 4 and 5 are yielded with Index 3, 4 and 5. With a limit of 0 or less,
    /// the first yielded item already satisfies item &gt;= limit.
    /// </summary>
    public async IAsyncEnumerable<CompactMeasurement> GetCompactMeasurements(string vaultId,
        string metricId,
        string? measurementBundleId, 
        IReadOnlyCollection<CompactFieldFilter>? filters,
        bool ascending,
        int skip, 
        int limit,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Skip and limit are also packed into the page filter, but the loop below applies them
        // itself through the counters i and item.
        var query = MeasurementStorageQuery.Create(metricId, measurementBundleId, new CompactPageFilter(ascending, filters, skip, limit));

        var filter = query.BuildRuntimeFilter();

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        var original = DailyDatabase.GetDailyStorageSegment(query.TimestampFrom);
        var current = DailyDatabase.GetDailyStorageSegment(query.TimestampTo);
        // This is the number of whole days between the segments. For example, from the 1st to the
        // 3rd gives 2, and the loop then visits days 0, 1 and 2, which is three segments.
        var difference = (current - original).Days;
        
        int i = 0;
        int item = 0;
        for (int day = 0; day <= difference; day++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // A day is queried only when the runtime filter can produce an index query for that
            // segment and the segment holds a collection for the metric. Otherwise the day is
            // skipped.
            if (filter.TryBuildIndexOptimizedQuery(original, out var expression))
            {
                if (DailyDatabase.HasCollection(ref original, query.MetricId))
                {
                    // Indexed access only.
                    var items = await collection.Query().Where(expression.Item1, expression.Item2).ToListAsync();
                
                    foreach (var bson in items)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        // i counts before the skip check, so skipped documents still move the
                        // running position that becomes Index.
                        i++;
                        if (i > skip)
                        {
                            // item is counted before conversion, but the limit is checked only
                            // after a non-null result is yielded.
                            item++;

                            var result = CompactMeasurementConverter.Convert(bson, cancellationToken);

                            if (result != null)
                            {
                                result.Index = i;
                                yield return result;
                    
                                if (item >= limit)
                                    yield break;
                            }
                        }
                    }
                }
            }
            else
            {
                // Both branches move original forward by one day. This branch needs its own step
                // because continue jumps past the shared one at the end of the loop.
                original = original.AddDays(1);
                continue;
            }
            
            original = original.AddDays(1);
        }
    }

    private static (string, BsonValue[])? BuildCategoryMatchQuery(IReadOnlyCollection<CompactFieldMatch> matches, IReadOnlyCollection<BundleDefaultMatch> defaultMatches)
    {
        var filterStrings = new List<string>();
        object? objectId;
        string objectName;
        
        // Always a product...
        var productFilters = (from match in matches
            where string.Equals(match.Reference, CategoryConstants.Product)
            select
                $"$.measurements[*].meta[@.key = '{Escape(match.Field)}'][@.value {GetOperator((MatchCondition)match.Condition)} {ToLiteral(match.Value)}]").ToList();

        // Only the first default match is checked. If it targets a Product, its TargetId is used;
        // otherwise the TargetId of the first Product-referenced match is used. When there are no
        // default matches, FirstOrDefault gives null and the else branch runs.
        if (string.Equals(CategoryConstants.Product, defaultMatches.FirstOrDefault()?.TargetReference))
        {
            objectId = defaultMatches.First().TargetId;
            objectName = "@0";
        }
        else
        {
            objectId = matches.FirstOrDefault(m => string.Equals(m.Reference, CategoryConstants.Product))?.TargetId;
            objectName = "@0";
        }
        
        // A null id, or one whose text is empty, returns null, and Search then yields nothing.
        if (string.IsNullOrEmpty(objectId?.ToString()))
            return null;

        // GetStageFilters never returns an empty list. So even when there are no product filters,
        // at least one clause is built, and a lone "" clause matches every measurement with the
        // product id.
        var stageFilters = GetStageFilters(matches, defaultMatches);
        
        foreach (var flt in productFilters)
        {
            filterStrings.Add(flt);
        }

        foreach (var flt in stageFilters)
        {
            filterStrings.Add(flt);
        }

        var queryBuilder = new List<string>();
        
        // For example, one product filter P and one stage filter S give "<prefix>P OR <prefix>S",
        // where <prefix> is the product-id selection built here.
        foreach (var filter in filterStrings)
        {
            queryBuilder.Add(
                $"$.measurements[@.meta[@.key = '{CategoryConstants.Product}'][@.value = {objectName}]]{filter}");
        }

        var query = string.Join(" OR ", queryBuilder);

        // The product id travels as the @0 parameter, while field names and values are embedded in
        // the text through Escape and ToLiteral.
        return (query, new [] { new BsonValue(objectId) });
    }

    /// <summary>
    /// Builds the stage part of each clause. A Stage match with a Field compares that meta key's
    /// value. A Stage match without a Field compares stageName with the trimmed match value. Stage
    /// default matches then add a stageId comparison, but only when no match at all (of any
    /// reference) has the same TargetId.
    /// </summary>
    private static IReadOnlyCollection<string> GetStageFilters(IReadOnlyCollection<CompactFieldMatch> matches, IReadOnlyCollection<BundleDefaultMatch> defaultMatches)
    {
        var filters = new List<string>();
        var bundleFilters = matches.Where(match => string.Equals(match.Reference, CategoryConstants.Stage));
        
        foreach (var match in bundleFilters)
        {
            if (!string.IsNullOrEmpty(match.Field))
            {
                filters.Add(
                    $"[@.meta[@.key = '{Escape(match.Field)}'][@.value {GetOperator((MatchCondition)match.Condition)} {ToLiteral(match.Value)}]]");
            }
            else
            {
                filters.Add($"[@.stageName = '{Escape(match.Value?.ToString()?.Trim())}']");
            }
        }

        // If no bundle filters are found, apply the default.
        var stageDefaultMatches = defaultMatches.Where(match => string.Equals(match.TargetReference, CategoryConstants.Stage));

        foreach (var match in stageDefaultMatches)
        {
            // This check compares against every match, not only the Stage ones.
            if (matches.Any(m => string.Equals(m.TargetId, match.TargetId)))
                continue;
            
            filters.Add($"[@.stageId = '{Escape($"{match.TargetId}")}']");
        }
        

        // The empty string stands for a clause without any stage condition, so the caller still
        // emits one clause per product.
        if (filters.Count == 0)
            filters.Add(""); // Find them all

        return filters;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the added escape backslash is not
    /// doubled again. For example, a'b becomes a\'b. Null becomes an empty string.
    /// </summary>
    private static string Escape(string? value)
    {
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// Null, bools and numeric types become bare literals. Numbers use the invariant culture, so
    /// 1.5 stays "1.5" under any locale. Every other type, for example a Guid or DateTime, becomes
    /// its ToString in single quotes, escaped.
    /// </summary>
    private static string ToLiteral(object? value)
    {
        return value switch
        {
            null => "null",
            bool b => b ? "true" : "false",
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
                => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "null",
            _ => $"'{Escape(value.ToString())}'"
        };
    }
    
    /// <summary>
    /// Parses vaultId, bundleId and metricId as Guids, so text that is not a Guid throws
    /// FormatException. It returns an empty list when no local daily storage exists for the vault
    /// and bundle. Otherwise it reads the first document for the bundle and metric and collects its
    /// non-"index" meta values as distinct strings.
    /// </summary>
    public async Task<List<CompactValueItem>> GetValues(string vaultId, string bundleId, string metricId, string? fieldName, CancellationToken cancellationToken = default)
    {
        var bUid = new BsonValue(new Guid(vaultId));
        var bMid = new BsonValue(new Guid(bundleId));

        if (!DailyDatabase.TryGetLocalDailyStorage(bUid, bMid, out var daily))
        {
            return new List<CompactValueItem>();
        }

        // query the daily compact collection!

        var items = new List<CompactValueItem>();
        
        // The using block disposes the read session on every exit, including the early return on a
        // missing document or on cancellation.
        using (var database = daily.IDailyDatabase.TakeReadSession())
        {
            var collection = database.GetCompactMeasurementsCollection();
            // These index calls run on every call, before the query.
            collection.EnsureIndex(index => index.Metrics);
            collection.EnsureIndex(index => index.Products);
            collection.EnsureIndex(index => index.Stages);
            collection.EnsureIndex(index => index.Tool);
            
            collection.EnsureIndex(x => x.Metrics, "$.measurements[*].meta[@.key != 'index'].value");
            
            var doc = collection.Query()
                .Select(x => x.Metrics)
                .Select("$.measurements[*].meta[@.key != 'index'].value")
                .Where(x => x.BundleId == bMid && x.MetricId == new BsonValue(new Guid(metricId)))
                .FirstOrDefault();

            if (doc == null || cancellationToken.IsCancellationRequested)
                return items;
            
            // The value is read back under the same path text that was passed to Select.
            var measurementsArray = doc["$.measurements[*].meta[@.key != 'index'].value"] as BsonArray;

            var distinct = new HashSet<string>();
            foreach (var measurement in measurementsArray!)
            {
                // Null entries and nested documents are ignored. Arrays are opened one level, and
                // plain scalars are written directly.
                if (measurement.IsNull)
                    continue;
                
                if (measurement.IsDocument)
                    continue;
                
                if (measurement.IsArray)
                {
                    var array = (BsonArray)measurement;
                    // With a fieldName, only the first element whose "key" equals it is
                    // considered, and it is written only when it is a scalar. Without a fieldName,
                    // every scalar element of the array is written.
                    if (!string.IsNullOrEmpty(fieldName))
                    {
                        var value = array.FirstOrDefault(x => x.AsDocument["key"] == fieldName);
                        if (value is not null && !value.IsNull && !(value.IsArray) && !(value.IsDocument))
                        {
                            WriteToSet(distinct, items, value.ToString());
                        }
                    }
                    else
                    {
                        foreach (var value in array)
                        {
                            if (!value.IsNull && !(value.IsArray) && !(value.IsDocument))
                            {
                                WriteToSet(distinct, items, value.ToString());
                            }
                        }
                    }
                }
                else
                {
                    var result = measurement.ToString();
                    WriteToSet(distinct, items, result);
                }
            }
        }
        
        return items;
    }

    /// <summary>
    /// Returns an empty list when the metric is not found in the bundle, or when cancellation is
    /// already requested. The paged documents only decide how many passes run. Each pass re-reads
    /// the first document whose bundleId and metricId equal the given strings, and its scalar meta
    /// values are added. The final list is de-duplicated by Name, which is case-sensitive here,
    /// keeping the first occurrence.
    /// </summary>
    public async Task<List<CompactValueItem>> GetOldValues(string vaultId, string bundleId, string metricId, string? fieldName, CancellationToken cancellationToken = default)
    {
        var metric = await GetMetricFromBundle(vaultId, bundleId, new Guid(metricId));

        if (metric == null || cancellationToken.IsCancellationRequested)
            return new List<CompactValueItem>();

        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        // ReSharper disable once InconsistentNaming
        const int BATCH_SIZE = 1024;
        var docs = await collection.Query().Limit(BATCH_SIZE).ToListAsync();
        var items = new List<CompactValueItem>();
        var offset = BATCH_SIZE;
        
        // The number of passes follows the collection size. For example, 2500 documents give pages
        // of 1024, 1024 and 452 and then an empty page, so three passes run. Repeated values from
        // those passes collapse in DistinctBy.
        while (docs.Any())
        {
            // Here the ids are compared as plain string values, whereas GetValues wraps them as
            // Guids.
            var projection = await collection.Query()
                .Where("$.bundleId = @0 AND $.metricId = @1", new BsonValue(bundleId), new BsonValue(metricId))
                .FirstOrDefaultAsync();

            if (projection == null || cancellationToken.IsCancellationRequested)
                return items;
            
            foreach (var measurement in projection["$.measurements[*].meta[@.key != 'index'].value"] as BsonArray ?? new BsonArray())
            {
                if (measurement.IsNull)
                    continue;
                
                if (measurement.IsDocument)
                    continue;
                
                if (measurement.IsArray)
                {
                    var array = (BsonArray)measurement;
                    if (!string.IsNullOrEmpty(fieldName))
                    {
                        var value = array.FirstOrDefault(x => x.AsDocument["key"] == fieldName);
                        if (value is not null && !value.IsNull && !(value.IsArray) && !(value.IsDocument))
                        {
                            // Type is the BSON type name. Name unwraps strings through AsString
                            // and other scalars through RawValue, so strings are not rendered in
                            // JSON form.
                            items.Add(new CompactValueItem()
                            {
                                Type = value.IsNull ? nameof(String) : value.Type.ToString(),
                                Name = value.IsString ? value.AsString : value.RawValue.ToString(), // Unwrap the value.
                            });
                        }
                    }
                    else
                    {
                        foreach (var value in array)
                        {
                            if (!value.IsNull && !(value.IsArray) && !(value.IsDocument))
                            {
                                items.Add(new CompactValueItem()
                                {
                                    Type = value.IsNull ? nameof(String) : value.Type.ToString(),
                                    Name = value.IsString ? value.AsString : value.RawValue.ToString(), // Unwrap the value.
                                });
                            }
                        }
                    }
                }
                else
                {
                    items.Add(new CompactValueItem()
                    {
                        Type = measurement.IsNull ? nameof(String) : measurement.Type.ToString(),
                        Name = measurement.IsString ? measurement.AsString : measurement.RawValue.ToString(), // Unwrap the value.
                    });
                }
            }
            
            // Skip advances by the fixed batch size regardless of how many documents the previous
            // page returned.
            docs = await collection.Query().Skip(offset).Limit(BATCH_SIZE).ToListAsync();
            offset += BATCH_SIZE;
        }

        return items.DistinctBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Skip and limit apply to documents, not to distinct ids, so a page can return fewer ids than
    /// limit. The ids go through a HashSet, whose enumeration order is not guaranteed to follow the
    /// $.bundleId sort.
    /// </summary>
    public async Task<List<CompactValueItem>> GetBundleIds(string vaultId, int skip, int limit, bool ascending = true)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        var query = collection.Query();

        if (ascending)
            query = query.OrderBy("$.bundleId");
        else
            query = query.OrderByDescending("$.bundleId");

        var documents = await query
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();
        
        var filtered = new HashSet<Guid>();
        foreach (var document in documents)
        {
            // Documents without a readable BundleId guid are skipped.
            if (!document.TryGetGuid(nameof(CompactMeasurement<string>.BundleId), out var result) || !result.HasValue)
                continue;
            
            filtered.Add(result.Value);
        }

        return filtered.Select(x => new CompactValueItem()
        {
            Type = "Guid",
            Name = x.ToString(),
        }).ToList();
    }
    
    /// <summary>
    /// Returns one item per distinct product guid found in the page of documents, with the product
    /// name and the guid as Value. Documents missing either the name or the id are skipped.
    /// </summary>
    public async Task<List<CompactValueItem>> GetProductIds(string vaultId, int skip, int limit, string? containName, bool ascending = true)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        var query = collection.Query();
        
        if (ascending)
            query = query.OrderBy("$.bundleId");
        else
            query = query.OrderByDescending("$.bundleId");

        var documents = await query
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();
        
        var filtered = new HashSet<CompactValueItem>();
        var ids = new List<Guid>();
        
        foreach (var document in documents)
        {
            if (!document.TryExtractString(nameof(CompactTag.Product), out var name))
                continue;
            
            if (!document.TryExtractGuid(nameof(CompactTag.ProductId), out var guid))
                continue;

            // De-duplication is by guid through the ids list, so a second name for the same
            // product id is dropped.
            if (guid == null || ids.Contains(guid.Value))
                continue;

            // containName is a case-sensitive ordinal substring test, and a null name always
            // passes it. Because the id is recorded only after this test, a product rejected here
            // can still be added from a later document whose name matches.
            if (!string.IsNullOrEmpty(containName) && name != null && !name.Contains(containName))
                continue;
             
            ids.Add(guid.Value);

            filtered.Add(new CompactValueItem()
            {
                Type = "Guid",
                Name = name ?? string.Empty,
                Value = guid
            });
        }
        
        return filtered.ToList();
    }
    
    /// <summary>
    /// Works like GetProductIds, but reads the Stage name and StageId.
    /// </summary>
    public async Task<List<CompactValueItem>> GetStageIds(string vaultId, int skip, int limit, string? containName, bool ascending = true)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        var query = collection.Query();
        
        if (ascending)
            query = query.OrderBy("$.bundleId");
        else
            query = query.OrderByDescending("$.bundleId");

        var documents = await query
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();
        
        var filtered = new HashSet<CompactValueItem>();
        var ids = new List<Guid>();
        
        foreach (var document in documents)
        {
            if (!document.TryExtractString(nameof(CompactTag.Stage), out var name))
                continue;
            
            if (!document.TryExtractGuid(nameof(CompactTag.StageId), out var guid))
                continue;
            
            if (guid == null || ids.Contains(guid.Value))
                continue;

            if (!string.IsNullOrEmpty(containName) && name != null && !name.Contains(containName))
                continue;
            
            ids.Add(guid.Value);

            filtered.Add(new CompactValueItem()
            {
                Type = "Guid",
                Name = name ?? string.Empty,
                Value = guid
            });
        }
        
        return filtered.ToList();
    }
    
    /// <summary>
    /// Same result as GetBundleIds: distinct bundle guids from one page of documents.
    /// </summary>
    public async Task<List<CompactValueItem>> GetMeasurementBundleIds(string vaultId, int skip, int limit, bool ascending = true)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        var query = collection.Query();
        
        if (ascending)
            query = query.OrderBy("$.bundleId");
        else
            query = query.OrderByDescending("$.bundleId");

        var documents = await query
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();

        var filtered = new HashSet<Guid>();
        foreach (var document in documents)
        {
            if (!document.TryGetGuid(nameof(CompactMeasurement<string>.BundleId), out var result) || !result.HasValue)
                continue;
            
            filtered.Add(result.Value);
        }

        return filtered.Select(x => new CompactValueItem()
        {
            Type = "Guid",
            Name = x.ToString(),
        }).ToList();
    }

    /// <summary>
    /// Works like GetProductIds, but reads the Tool name and ToolId.
    /// </summary>
    public async Task<List<CompactValueItem>> GetToolIds(string vaultId, int skip, int limit, string? containName, bool ascending = true)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        var query = collection.Query();
        
        if (ascending)
            query = query.OrderBy("$.bundleId");
        else
            query = query.OrderByDescending("$.bundleId");

        var documents = await query
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();
        
        var filtered = new HashSet<CompactValueItem>();
        var ids = new List<Guid>();
        
        foreach (var document in documents)
        {
            if (!document.TryExtractString(nameof(CompactTag.Tool), out var name))
                continue;
            
            if (!document.TryExtractGuid(nameof(CompactTag.ToolId), out var guid))
                continue;
            
            if (guid == null || ids.Contains(guid.Value))
                continue;

            if (!string.IsNullOrEmpty(containName) && name != null && !name.Contains(containName))
                continue;
            
            ids.Add(guid.Value);

            filtered.Add(new CompactValueItem()
            {
                Type = "Guid",
                Name = name ?? string.Empty,
                Value = guid
            });
        }

        return filtered.ToList();
    }

    /// <summary>
    /// Expects every document to hold a "measurements" array, because the cast fails otherwise.
    /// Each element's JSON text is deserialized with Newtonsoft into a CompactTag, and its Name and
    /// MetricId become an item.
    /// </summary>
    public async Task<List<CompactValueItem>> GetMetricIds(string vaultId, int skip, int limit, bool ascending = true)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        var query = collection.Query();
        
        if (ascending)
            query = query.OrderBy("$.bundleId");
        else
            query = query.OrderByDescending("$.bundleId");

        var documents = await query
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();
        
        var filtered = new HashSet<CompactValueItem>();
        foreach (var document in documents)
        {
            var tags = (BsonArray)document["measurements"];
            foreach (var t in tags)
            {
                var tag = JsonConvert.DeserializeObject<CompactTag>(t.ToString());
                filtered.Add(new CompactValueItem()
                {
                    Name = tag.Name,
                    Value = tag.MetricId
                });
            }
        }

        return filtered.ToList();
    }
    
    /// <summary>
    /// Pairs each document's product with its metric. Value is the text of Guid.Concat applied to
    /// the product and metric ids, and Name is "product; metric". Documents missing any of the four
    /// fields are skipped.
    /// </summary>
    public async Task<List<CompactValueItem>> GetProductMetricIds(string vaultId, int skip, int limit, bool ascending = true)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        var query = collection.Query();
        
        if (ascending)
            query = query.OrderBy("$.bundleId");
        else
            query = query.OrderByDescending("$.bundleId");

        var documents = await query
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();
        
        var filtered = new Dictionary<string, string>();
        var ids = new List<Guid>();
        
        foreach (var document in documents)
        {
            if (!document.TryGetGuid(nameof(CompactTag.ProductId), out var objectId) || !objectId.HasValue)
                continue;

            if (!document.TryExtractString(nameof(CompactTag.Product), out var objectName))
                continue;

            if (!document.TryGetGuid(nameof(CompactTag.MetricId), out var guid))
                continue;
            
            if (!document.TryExtractString(nameof(CompactTag.Metric), out var name))
                continue;

            if (guid == null)
                continue;
            
            var key = Guid.Concat(objectId.Value, guid.Value).ToString();
            
             // De-duplication is by metric guid only, so a metric seen with one product is not
             // listed again with another product.
             if (ids.Contains(guid.Value))
                 continue;
             
             ids.Add(guid.Value);

             filtered.Add(key, $"{objectName}; {name}");
        }
        
        return filtered.Select(x => new CompactValueItem()
        {
            Type = "Guid",
            Value = x.Key, 
            Name = x.Value,
        }).ToList();
    }
    
    /// <summary>
    /// Works like GetProductMetricIds, but uses stage fields and adds an optional containName test.
    /// </summary>
    public async Task<List<CompactValueItem>> GetStageMetricIds(string vaultId, int skip, int limit, string? containName, bool ascending = true)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        var query = collection.Query();
        
        if (ascending)
            query = query.OrderBy("$.bundleId");
        else
            query = query.OrderByDescending("$.bundleId");

        var documents = await query
            .Skip(skip)
            .Limit(limit)
            .ToListAsync();
        
        var filtered = new Dictionary<string, string>();
        var ids = new List<Guid>();
        
        foreach (var document in documents)
        {
            if (!document.TryGetGuid(nameof(CompactTag.StageId), out var objectId) || !objectId.HasValue)
                continue;

            if (!document.TryExtractString(nameof(CompactTag.Stage), out var objectName))
                continue;

            if (!document.TryGetGuid(nameof(CompactTag.MetricId), out var guid))
                continue;
            
            if (!document.TryExtractString(nameof(CompactTag.Metric), out var name))
                continue;

            if (guid == null)
                continue;
            
            var key = Guid.Concat(objectId.Value, guid.Value).ToString();
            
            if (ids.Contains(guid.Value))
                continue;
            
            // The metric id is recorded before the name test. A metric rejected by containName is
            // therefore not reconsidered in later documents.
            ids.Add(guid.Value);
            
            // The test runs on the combined "stage; metric" text, and it applies only when both
            // names are present.
            if (!string.IsNullOrEmpty(containName) && objectName != null && name != null && !$"{objectName}; {name}".Contains(containName))
                continue;

            filtered.Add(key, $"{objectName}; {name}");
         }
        
        return filtered.Select(x => new CompactValueItem()
        {
            Type = "Guid",
            Value = x.Key, 
            Name = x.Value,
        }).ToList();
    }

    // This method isn't self-sufficient, it is done on demand.
    public async IAsyncEnumerable<AntiSplit> GetAntiSplit(string vaultId, CancellationToken cancellationToken)
    {
        // Pages through the whole collection in batches of 256, advancing by the real batch size,
        // and converts each document with ConvertToAntiSplit. The stream stops at the first empty
        // batch or when cancellation is seen, and cancellation ends it without throwing.
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

        const int batchSize = 256;
        int skip = 0;
        
        while (true)
        {
            var documents = await collection.Query()
                .Skip(skip)
                .Limit(batchSize)
                .ToListAsync();

            if (documents.Count == 0)
                break;
            
            skip += documents.Count;

            if (cancellationToken.IsCancellationRequested)
                yield break;
            
            foreach (var document in documents)
            {
                if (cancellationToken.IsCancellationRequested)
                    yield break;
                
                yield return CompactMeasurementConverter.ConvertToAntiSplit(document, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Unpacks the page filter and delegates to the async iterator. Nothing runs until the caller
    /// starts enumerating.
    /// </summary>
    public IAsyncEnumerable<CompactMeasurement> GetCompactMeasurements(string vaultId, string metricId, string? measurementBundleId, CompactPageFilter newFilter, CancellationToken cancellationToken = default)
    {
        return GetCompactMeasurements(vaultId, metricId, measurementBundleId,
            newFilter.Filters,
            newFilter.Ascending,
            newFilter.Skip,
            newFilter.Limit,
            cancellationToken);
    }

    /// <summary>
    /// Ignores null or empty values. The lower-cased form is the de-duplication key, while the
    /// first-seen casing is what gets stored. For example, "Abc" followed by "ABC" keeps only
    /// "Abc". ToLower uses the current culture.
    /// </summary>
    private void WriteToSet(HashSet<string> set, List<CompactValueItem> target, string value)
    {
        if (string.IsNullOrEmpty(value))
            return;

        if (set.Add(value.ToLower()))
        {
            target.Add(new CompactValueItem()
            {
                Type = nameof(String),
                Name = value
            }); 
        }
    }
}
