/*
 * Stores per-measurement size records (document bytes, file bytes, file count and analysis time)
 * in LiteDB, with one collection per vault. Every public method gets the vault's collection
 * through GetSizesCollection and turns string ids into ObjectIds. Each method then maps between
 * the business MeasurementSizeEntry and the private MeasurementSizeLiteDto, whose BSON id is the
 * measurement id. Reads return lists, writes upsert, and the three delete methods return how many
 * documents were removed.
 */
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.Vault.Database;

namespace Database.Lite.Services;

public class StorageLiteDbService : IStorageDbService
{
    private LiteDatabaseAsync _database;

    public StorageLiteDbService(LiteDatabaseAsync database)
    {
        _database = database;
    }

    /// <summary>
    /// The collection name embeds vaultId, so vault "a1" maps to "storage_sizes_a1" and distinct
    /// vaults use distinct collections.
    /// </summary>
    private ILiteCollectionAsync<MeasurementSizeLiteDto> GetSizesCollection(string vaultId)
    {
        return _database.GetCollection<MeasurementSizeLiteDto>($"storage_sizes_{vaultId}");
    }

    public async Task<List<MeasurementSizeEntry>> GetSizeEntries(string vaultId)
    {
        var dtos = await GetSizesCollection(vaultId)
            .Query()
            .ToListAsync();

        return dtos.Select(dto => dto.ToEntity()).ToList();
    }

    public async Task<List<MeasurementSizeEntry>> GetSizeEntriesForBundle(string vaultId, string bundleId)
    {
        // bundleId must parse as an ObjectId string; it is parsed once so the query compares
        // ObjectId values.
        var bundleObjectId = new ObjectId(bundleId);

        var dtos = await GetSizesCollection(vaultId)
            .Query()
            .Where(dto => dto.BundleId == bundleObjectId)
            .ToListAsync();

        return dtos.Select(dto => dto.ToEntity()).ToList();
    }

    public async Task UpsertSizeEntries(string vaultId, IReadOnlyCollection<MeasurementSizeEntry> entries)
    {
        // An empty batch returns before the collection is resolved or written.
        if (entries.Count == 0)
        {
            return;
        }

        var collection = GetSizesCollection(vaultId);
        // Upsert keys on the measurement id, so writing an already stored measurement replaces its
        // sizes instead of adding a second document.
        await collection.UpsertAsync(entries.Select(MeasurementSizeLiteDto.FromEntity));
    }

    public async Task<int> DeleteSizeEntries(string vaultId, IReadOnlyCollection<string> measurementIds)
    {
        var collection = GetSizesCollection(vaultId);
        var deleted = 0;

        // Each id is deleted on its own, and a missing or repeated id adds nothing to the count.
        // For example, three ids with one not found returns 2.
        foreach (var measurementIdRaw in measurementIds)
        {
            var measurementId = new ObjectId(measurementIdRaw);

            var success = await collection.DeleteAsync(measurementId);

            if (success)
            {
                deleted++;
            }
        }

        return deleted;
    }

    public async Task<int> DeleteSizeEntriesForBundle(string vaultId, string bundleId)
    {
        var bundleObjectId = new ObjectId(bundleId);

        // Returns the number of documents whose BundleId matched.
        return await GetSizesCollection(vaultId)
            .DeleteManyAsync(dto => dto.BundleId == bundleObjectId);
    }

    public async Task<int> ClearSizeEntries(string vaultId)
    {
        // Empties the vault's collection and returns how many documents it held.
        return await GetSizesCollection(vaultId).DeleteAllAsync();
    }

    /// <summary>
    /// Its BSON id is the measurement id, so each measurement has at most one size document per
    /// vault.
    /// </summary>
    private class MeasurementSizeLiteDto
    {
        [BsonId]
        public ObjectId Id { get; set; }

        [BsonField("bundleId")]
        public ObjectId BundleId { get; set; }

        [BsonField("docBytes")]
        public long DocumentBytes { get; set; }

        [BsonField("fileBytes")]
        public long FileBytes { get; set; }

        [BsonField("fileCount")]
        public int FileCount { get; set; }

        [BsonField("analyzedAt")]
        public DateTime AnalyzedAt { get; set; }

        public MeasurementSizeEntry ToEntity()
        {
            return new MeasurementSizeEntry
            {
                MeasurementId = Id.ToString(),
                BundleId = BundleId.ToString(),
                DocumentBytes = DocumentBytes,
                FileBytes = FileBytes,
                FileCount = FileCount,
                AnalyzedAt = AnalyzedAt
            };
        }

        /// <summary>
        /// Both MeasurementId and BundleId must parse as ObjectIds; ToEntity gives them back in
        /// ObjectId string form.
        /// </summary>
        public static MeasurementSizeLiteDto FromEntity(MeasurementSizeEntry entry)
        {
            return new MeasurementSizeLiteDto
            {
                Id = new ObjectId(entry.MeasurementId),
                BundleId = new ObjectId(entry.BundleId),
                DocumentBytes = entry.DocumentBytes,
                FileBytes = entry.FileBytes,
                FileCount = entry.FileCount,
                AnalyzedAt = entry.AnalyzedAt
            };
        }
    }
}
