using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.Storage;

namespace Database.Lite.Services;

/// <summary>
/// Class <c>MeasurementsLiteDbService</c> encapsulates a LiteDB to provide measurement related database.
/// </summary>
public partial class MeasurementsLiteDbService : Jalsavo.Vault.Database.IMeasurementsDbService
{
    private const int OrphanScanBatchSize = 256;

    /// <summary>
    /// Finds compact rows, measurements and stored files that are no longer referenced, optionally deleting them.
    /// </summary>
    public async Task<OrphanScanResult> ScanForOrphansAsync(string vaultId, bool deleteOrphans, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var bundlesCollection = await GetMeasurementBundlesCollection(vaultId);
        var bundles = await bundlesCollection.Query().ToListAsync();
        // Bundles with a null id are left out, so compact rows cannot match them through a null
        // key.
        var liveBundleIds = bundles
            .Where(bundle => bundle.ObjectId != null)
            .Select(bundle => bundle.ObjectId)
            .ToHashSet();

        var compactCollection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var measurementsCollection = GetMeasurementsCollectionAsBson(vaultId);
        var metaCollection = GetMeasurementsMetaCollectionAsBson(vaultId);

        var compactCount = await compactCollection.CountAsync();
        var measurementCount = await measurementsCollection.CountAsync();
        // Clamped to 1 so an empty vault reports 0 instead of dividing by zero; counts are read
        // once, so later progress may drift if documents change during the scan.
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

        // Cancellation ends the loop quietly, and the throw after it turns that into an exception
        // before any deletion happens.
        while (!cancellationToken.IsCancellationRequested)
        {
            var batch = await compactCollection.Query().Offset(offset).Limit(OrphanScanBatchSize).ToListAsync();
            if (batch.Count == 0)
                break;

            // Advancing by the full batch is valid here because compact rows are deleted only
            // after this loop ends, so offsets stay stable while paging.
            offset += batch.Count;
            foreach (var document in batch)
            {
                var id = document["_id"].AsObjectId;
                if (liveBundleIds.Contains(document["bundleId"].AsObjectId))
                {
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
                // A measurement counts as live only when a compact row pointing to a live bundle
                // has the same id; its component files are then kept as referenced.
                if (liveMeasurementIds.Contains(id))
                {
                    CollectComponentFileIds(document, referencedFileIds);
                }
                else
                {
                    batchOrphans.Add(id);
                    orphanMeasurementCount++;
                    orphanMeasurementBytes += GetDocumentBytes(document);
                    // Meta bytes are looked up per orphan and added to the measurement's size, so
                    // the reported bytes cover both documents that get removed.
                    orphanMeasurementBytes += await GetMetaDocumentBytes(vaultId, id.ToString());
                }

                processedDocuments++;
            }

            ReportProgress();

            if (deleteOrphans)
            {
                foreach (var orphanId in batchOrphans)
                {
                    // Meta rows are removed before the measurement itself, keyed by the
                    // measurement id in string form.
                    await metaCollection.DeleteManyAsync(BsonExpression.Create("$.mId = @0", orphanId.ToString()));
                    await measurementsCollection.DeleteAsync(orphanId);
                }

                // Rows deleted from this batch no longer occupy offsets, so only the survivors
                // advance the window; adding the full batch count would skip that many unread
                // measurements.
                offset += batch.Count - batchOrphans.Count;
            }
            else
            {
                offset += batch.Count;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Parts, job templates and jobs also reference files, so they must be collected before
        // files are judged orphaned.
        var recordCollectionNames = new[] { "parts_" + vaultId, "job_templates_" + vaultId, "jobs_" + vaultId };
        foreach (var collectionName in recordCollectionNames)
        {
            var records = await _liteDatabase.GetCollection(collectionName, BsonAutoId.ObjectId).Query().ToListAsync();
            foreach (var record in records)
                CollectRecordFileIds(record, referencedFileIds);
        }

        cancellationToken.ThrowIfCancellationRequested();

        var orphanFileCount = 0;
        long orphanFileBytes = 0L;
        // This runs after every reference is collected; a file is deleted as soon as it is found
        // unreferenced.
        await foreach (var file in _fileStore.EnumerateFiles(vaultId).WithCancellation(cancellationToken))
        {
            if (referencedFileIds.Contains(file.Identifier))
                continue;

            orphanFileCount++;
            orphanFileBytes += file.SizeBytes;
            if (deleteOrphans)
                await _fileStore.DeleteFile(vaultId, file.Identifier);
        }

        // Reported explicitly because the scan counters do not include files.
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
}
