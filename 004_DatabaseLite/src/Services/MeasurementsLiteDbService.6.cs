using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Database.Lite.Converters;
using Database.Lite.Utils;
using LiteDB;
using LiteDB.Async;
using Jalsavo.Vault.Database;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Database.Lite.Services
{
    /// <summary>
    /// Provides asynchronous vault-scoped compact measurement database operations.
    /// </summary>
    public partial class MeasurementsLiteDbService : IMeasurementsDbService
    {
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
        public async IAsyncEnumerable<CompactMeasurement> GetMeasurementsAsync(string vaultId, string? measurementBundleId, string? metricId, bool ascending = false, int skip = -1, int limit = 0, IReadOnlyCollection<CompactFieldFilter>? filters = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            ILiteCollectionAsync<BsonDocument> collection = await GetCompactMeasurementsCollectionAsBson(vaultId);

            bool hasSortIndex = false;
            if (!string.IsNullOrWhiteSpace(metricId))
            {
                string indexName = SortIndexName(metricId);
                // The sort is applied only when the index could be prepared; otherwise results
                // come back in the query's natural order and metricId affects nothing.
                hasSortIndex = await TryPrepareSortIndex($"compact_measurements_{vaultId}#{metricId}", () => collection.EnsureIndexAsync(indexName, FieldPath(metricId)));
            }

            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            // The bundle id is parsed without the IsObjectId check used by
            // GetMeasurementByIdAsync, so a null or malformed id is handled by the ObjectId
            // constructor rather than yielding an empty result.
            ObjectId measurementByundleId = new ObjectId(measurementBundleId);
            ILiteQueryableAsync<BsonDocument> queryable = collection.Query().Where("$.bundleId = @0", measurementByundleId);
            queryable = ApplyFieldFilters(queryable, filters);

            if (hasSortIndex && !string.IsNullOrWhiteSpace(metricId))
            {
                string sortFieldPath = FieldPath(metricId);
                queryable = ascending ? queryable.OrderBy(sortFieldPath) : queryable.OrderByDescending(sortFieldPath);
            }

            ILiteQueryableAsyncResult<BsonDocument> paginatedQuery = queryable;
            // A negative skip means no offset and a limit of zero or less means no limit, so the
            // defaults return every matching document.
            if (skip >= 0)
            {
                paginatedQuery = paginatedQuery.Offset(skip);
            }
            if (limit > 0)
            {
                paginatedQuery = paginatedQuery.Limit(limit);
            }

            int index = skip < 0 ? 0 : skip;

            // The whole page is materialized before the first item is yielded, so cancellation is
            // only observed between conversions, not during the query.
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
                    // Documents that fail conversion are dropped without consuming an index value.
                    continue;
                }

                // A stored "_index" meta value wins when it is an int; otherwise the running
                // position is used, starting at skip (or 0), and advances only on that fallback,
                // so gaps follow skipped or indexed documents.
                converted.Index = converted.Meta.FirstOrDefault(static item => item.Field == "_index")?.Value as int? ?? index++;
                converted.Name = converted.Meta.FirstOrDefault(static item => item.Field == "name")?.Value?.ToString();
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
        public async Task<CompactMeasurement?> GetMeasurementByIdAsync(string vaultId, string bundleId, string? id)
        {
            // Invalid ids return null before the collection is opened.
            if (!IsObjectId(bundleId) || !IsObjectId(id))
            {
                return null;
            }

            ILiteCollectionAsync<BsonDocument> collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
            return Database.Lite.Converters.CompactMeasurementConverter.Convert(await collection.FindOneAsync(doc => doc["bundleId"].AsObjectId == new ObjectId(bundleId) && doc["_id"].AsObjectId == new ObjectId(id)), default);
        }
    }
}
