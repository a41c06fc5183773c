/*
 * Moves measurements between their compact-row collection and two bin collections per vault, and
 * removes them for good. Recycling copies each compact row into recycled_rows_{vaultId} with its
 * bundle, the deleter, the time, its stored size and whether its whole table went too, then
 * deletes the row; recycling a bundle also keeps its bundle record in recycled_tables_{vaultId}
 * and deletes the bundle. Restoring puts table records back before rows, because a row returns
 * only when its bundle exists. Purging deletes the bin entry, then the measurement. Bin entries
 * are keyed by id string; rows and bundles by ObjectId.
 */
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.RecycleBin;

namespace Database.Lite.Services;

/// <summary>
/// The recycle bin: a recycled measurement's compact row leaves its table for the bin collection, with who
/// deleted it and when; its stored measurement stays until it is purged. A recycled table keeps its bundle
/// record in the bin beside its rows.
/// </summary>
public partial class MeasurementsLiteDbService
{
    /// <summary>
    /// One bin collection per vault, named by the vault id.
    /// </summary>
    private ILiteCollectionAsync<BsonDocument> RecycledRows(string vaultId) => database.GetCollection($"recycled_rows_{vaultId}");

    private ILiteCollectionAsync<BsonDocument> RecycledTables(string vaultId) => database.GetCollection($"recycled_tables_{vaultId}");

    public async Task<int> RecycleMeasurements(string vaultId, string bundleId, IReadOnlyCollection<string> measurementIds, string? deletedBy)
    {
        var bundle = await GetMeasurementBundle(vaultId, bundleId);
        // A missing bundle gives an empty name; the rows are still recycled by id.
        return await RecycleRows(vaultId, bundleId, bundle?.Name ?? "", measurementIds, deletedBy, withTable: false, progress: null);
    }

    public async Task<bool> RecycleBundle(string vaultId, string bundleId, string? deletedBy, IProgress<(int Done, int Total)>? progress)
    {
        // An unknown bundle moves nothing and returns false.
        if (await GetMeasurementBundle(vaultId, bundleId) is not { } bundle)
        {
            return false;
        }

        var ids = await GetCompactMeasurementIds(vaultId, bundleId);
        // Rows move first so the table record can store how many actually moved; the bundle is
        // deleted last.
        var moved = await RecycleRows(vaultId, bundleId, bundle.Name, ids, deletedBy, withTable: true, progress);
        var bundles = await GetMeasurementBundlesCollection(vaultId);
        await RecycledTables(vaultId).UpsertAsync(new BsonDocument
        {
            ["_id"] = bundleId,
            ["name"] = bundle.Name ?? "",
            ["deletedAt"] = DateTime.UtcNow,
            ["deletedBy"] = deletedBy,
            ["count"] = moved,
            ["bundle"] = BsonMapper.Global.ToDocument(bundle.ToLiteDto()),
        });
        // The bundle stays restorable from the document stored above, which RestoreTableRecord
        // maps back to its DTO.
        await bundles.DeleteAsync(new ObjectId(bundleId));
        return true;
    }

    private async Task<int> RecycleRows(string vaultId, string bundleId, string bundleName, IReadOnlyCollection<string> measurementIds,
        string? deletedBy, bool withTable, IProgress<(int Done, int Total)>? progress)
    {
        var rows = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var bin = RecycledRows(vaultId);
        var moved = 0;
        // Reports the total before any work. With three ids where one has no row, reports end at
        // (2, 3).
        progress?.Report((0, measurementIds.Count));
        foreach (var id in measurementIds)
        {
            // Ids with no row, already recycled or unknown, are skipped and not counted.
            if (await rows.FindByIdAsync(new ObjectId(id)) is not { } row)
            {
                continue;
            }

            var compact = CompactMeasurementConverter.Convert(row);
            // Size is stored now, so bin totals need no lookups later; no storage info counts as 0
            // bytes.
            var size = await GetMeasurementStorageInfo(vaultId, id);
            // Keyed by measurement id, so recycling the same id again replaces its entry.
            await bin.UpsertAsync(new BsonDocument
            {
                ["_id"] = id,
                ["bundleId"] = bundleId,
                ["bundleName"] = bundleName,
                ["name"] = compact.Name,
                ["index"] = compact.Index,
                ["deletedAt"] = DateTime.UtcNow,
                ["deletedBy"] = deletedBy,
                ["bytes"] = size?.TotalBytes ?? 0L,
                ["withTable"] = withTable,
                ["row"] = row,
            });
            // The row is deleted only after its copy is in the bin.
            await rows.DeleteAsync(new ObjectId(id));
            moved++;
            progress?.Report((moved, measurementIds.Count));
        }

        return moved;
    }

    public async Task<IReadOnlyList<RecycledMeasurement>> GetRecycledMeasurements(string vaultId, string? bundleId)
    {
        var entries = await RecycledRows(vaultId).Query().ToListAsync();
        // A null bundleId lists the whole bin.
        return [.. entries.Where(entry => bundleId == null || entry["bundleId"].AsString == bundleId).Select(ToRecycledMeasurement)];
    }

    public async Task<IReadOnlyList<RecycledTable>> GetRecycledTables(string vaultId)
    {
        // All bin rows are read once; each table's count and bytes are summed in memory, giving 0
        // and 0 once none of its rows are left.
        var rows = (await RecycledRows(vaultId).Query().ToListAsync()).ToList();
        return [.. (await RecycledTables(vaultId).Query().ToListAsync()).Select(table => new RecycledTable
        {
            BundleId = table["_id"].AsString,
            Name = table["name"].AsString,
            DeletedAt = new DateTimeOffset(table["deletedAt"].AsDateTime, TimeSpan.Zero),
            DeletedBy = table["deletedBy"].IsNull ? null : table["deletedBy"].AsString,
            MeasurementCount = rows.Count(row => row["bundleId"].AsString == table["_id"].AsString),
            Bytes = rows.Where(row => row["bundleId"].AsString == table["_id"].AsString).Sum(row => row["bytes"].AsInt64),
        })];
    }

    public async Task<RecycleBinSize> GetRecycleBinSize(string vaultId)
    {
        var rows = (await RecycledRows(vaultId).Query().ToListAsync()).ToList();
        // Total bytes and number of rows in the bin, then the number of recycled tables.
        return new RecycleBinSize(rows.Sum(row => row["bytes"].AsInt64), rows.Count, await RecycledTables(vaultId).CountAsync());
    }

    public async Task<RecycleRestoreResult> RestoreMeasurements(string vaultId, IReadOnlyCollection<string> measurementIds)
    {
        var bin = RecycledRows(vaultId);
        var entries = new List<BsonDocument>();
        foreach (var id in measurementIds)
        {
            // Ids not in the bin are ignored, not reported as failures.
            if (await bin.FindByIdAsync(id) is { } entry)
            {
                entries.Add(entry);
            }
        }

        // A row whose table is in the bin brings its table back with it.
        var tables = new List<string>();
        // Distinct restores each table once; a bundle whose record is not in the bin returns false
        // and is not listed.
        foreach (var bundleId in entries.Select(entry => entry["bundleId"].AsString).Distinct())
        {
            if (await RestoreTableRecord(vaultId, bundleId))
            {
                tables.Add(bundleId);
            }
        }

        // Runs after the table records are back, so rows of a recycled table pass the bundle
        // check.
        var restored = await RestoreRows(vaultId, entries);
        return new RecycleRestoreResult { Restored = restored.Restored, Failed = restored.Failed, RestoredTableIds = tables };
    }

    public async Task<RecycleRestoreResult> RestoreBundle(string vaultId, string bundleId)
    {
        var restoredTable = await RestoreTableRecord(vaultId, bundleId);
        // Every bin row of the bundle returns, whether it was recycled with its table or on its
        // own.
        var entries = (await RecycledRows(vaultId).Query().ToListAsync()).Where(entry => entry["bundleId"].AsString == bundleId).ToList();
        var restored = await RestoreRows(vaultId, entries);
        return new RecycleRestoreResult { Restored = restored.Restored, Failed = restored.Failed, RestoredTableIds = restoredTable ? [bundleId] : [] };
    }

    private async Task<bool> RestoreTableRecord(string vaultId, string bundleId)
    {
        var tables = RecycledTables(vaultId);
        if (await tables.FindByIdAsync(bundleId) is not { } table)
        {
            return false;
        }

        var bundles = await GetMeasurementBundlesCollection(vaultId);
        // Upsert overwrites any bundle that already has this id.
        await bundles.UpsertAsync(BsonMapper.Global.ToObject<MeasurementBundleLiteDto>(table["bundle"].AsDocument));
        await tables.DeleteAsync(bundleId);
        return true;
    }

    private async Task<(int Restored, List<RecycleRestoreFailure> Failed)> RestoreRows(string vaultId, List<BsonDocument> entries)
    {
        var rows = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var bin = RecycledRows(vaultId);
        var failed = new List<RecycleRestoreFailure>();
        var restored = 0;
        foreach (var entry in entries)
        {
            var id = entry["_id"].AsString;
            // A row whose bundle is gone stays in the bin and is reported as failed.
            if (await GetMeasurementBundle(vaultId, entry["bundleId"].AsString) is null)
            {
                failed.Add(new RecycleRestoreFailure(id, entry["name"].AsString, "Its table no longer exists."));
                continue;
            }

            await rows.UpsertAsync(entry["row"].AsDocument);
            // The bin entry goes only after the row is written back.
            await bin.DeleteAsync(id);
            restored++;
        }

        return (restored, failed);
    }

    public async Task<int> PurgeRecycledMeasurements(string vaultId, IReadOnlyCollection<string> measurementIds)
    {
        var purged = 0;
        foreach (var id in measurementIds)
        {
            // Purge returns false for ids not in the bin, so they are not counted.
            if (await Purge(vaultId, id))
            {
                purged++;
            }
        }

        return purged;
    }

    public async Task<int> PurgeRecycledBundle(string vaultId, string bundleId)
    {
        var ids = (await RecycledRows(vaultId).Query().ToListAsync()).Where(entry => entry["bundleId"].AsString == bundleId).Select(entry => entry["_id"].AsString).ToList();
        var purged = await PurgeRecycledMeasurements(vaultId, ids);
        // The table record is deleted even when none of its rows were left to purge.
        await RecycledTables(vaultId).DeleteAsync(bundleId);
        return purged;
    }

    public async Task<int> PurgeRecycledBefore(string vaultId, DateTimeOffset cutoff)
    {
        // deletedAt is written from DateTime.UtcNow, so it is read back with a zero offset before
        // comparing with the cutoff.
        var ids = (await RecycledRows(vaultId).Query().ToListAsync())
            .Where(entry => new DateTimeOffset(entry["deletedAt"].AsDateTime, TimeSpan.Zero) < cutoff)
            .Select(entry => entry["_id"].AsString).ToList();
        var purged = await PurgeRecycledMeasurements(vaultId, ids);
        // A recycled table with no rows left in the bin goes with them.
        var rows = (await RecycledRows(vaultId).Query().ToListAsync()).Select(entry => entry["bundleId"].AsString).ToHashSet();
        foreach (var table in (await RecycledTables(vaultId).Query().ToListAsync()).ToList())
        {
            // A table stays while any bin row refers to it or while it is newer than the cutoff.
            if (!rows.Contains(table["_id"].AsString) && new DateTimeOffset(table["deletedAt"].AsDateTime, TimeSpan.Zero) < cutoff)
            {
                await RecycledTables(vaultId).DeleteAsync(table["_id"]);
            }
        }

        return purged;
    }

    private async Task<bool> Purge(string vaultId, string measurementId)
    {
        // The measurement is deleted only when a bin entry was removed, so an id that is not in
        // the bin leaves its live measurement alone.
        if (!await RecycledRows(vaultId).DeleteAsync(measurementId))
        {
            return false;
        }

        await DeleteMeasurement(vaultId, measurementId);
        return true;
    }

    /// <summary>
    /// Name and index may be null, as copied from the compact row.
    /// </summary>
    private static RecycledMeasurement ToRecycledMeasurement(BsonDocument entry) => new()
    {
        MeasurementId = entry["_id"].AsString,
        BundleId = entry["bundleId"].AsString,
        BundleName = entry["bundleName"].AsString,
        Name = entry["name"].IsNull ? null : entry["name"].AsString,
        Index = entry["index"].IsNull ? null : entry["index"].AsInt32,
        DeletedAt = new DateTimeOffset(entry["deletedAt"].AsDateTime, TimeSpan.Zero),
        DeletedBy = entry["deletedBy"].IsNull ? null : entry["deletedBy"].AsString,
        Bytes = entry["bytes"].AsInt64,
        WithTable = entry["withTable"].AsBoolean,
    };
}
