using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using LiteDB.Engine;
using Jalsavo.Vault.Database;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.DataVault.Entities.Helpers;

namespace Database.Lite.Services;

public partial class MeasurementsLiteDbService : IMeasurementsDbService
{
    private static readonly Regex FieldPathParts = new(@"^(?<name>.*?)(?<index>(\[\d+\])*)$", RegexOptions.Compiled);
    private static readonly Regex PlainFieldName = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    private async Task<(long TotalBytes, int TotalFiles)> SumFileSizes(string vaultId, IReadOnlyCollection<string> fileIds)
    {
        var totalBytes = 0L;
        foreach (var fileId in fileIds)
        {
            // Sizes are awaited one file at a time; the count is the number of identifiers given,
            // whatever sizes they report.
            totalBytes += await iy.GetFileSize(vaultId, fileId);
        }

        return (totalBytes, fileIds.Count);
    }

    private static void CollectCompactFileIds(BsonDocument compactDocument, HashSet<string> fileIds)
    {
        // A record without "files", or with a null value, contributes no identifiers.
        if (!compactDocument.TryGetValue("files", out var filesValue) || filesValue.IsNull)
        {
            return;
        }

        var fileCollections = BsonMapper.Global.Deserialize<List<FileCollection>>(filesValue) ?? new();
        foreach (var file in fileCollections.SelectMany(fileCollection => fileCollection.Files))
        {
            if (!string.IsNullOrEmpty(file.Id))
            {
                fileIds.Add(file.Id);
            }
        }
    }

    /// <summary>
    /// Scalars other than documents and arrays add nothing; duplicates collapse in the set.
    /// </summary>
    internal static void CollectRecordFileIds(BsonValue value, HashSet<string> fileIds)
    {
        if (value.IsDocument)
        {
            foreach (var (key, nested) in value.AsDocument)
            {
                // Underscores are dropped and case is folded, so "file_id", "FileId" and "fileid"
                // all end in "fileid" and count as references.
                var normalizedKey = key.Replace("_", "").ToLowerInvariant();
                // A matching string is taken as an identifier and not descended into; empty
                // strings are skipped.
                if (normalizedKey.EndsWith("fileid") && nested.IsString && !string.IsNullOrEmpty(nested.AsString))
                {
                    fileIds.Add(nested.AsString);
                    continue;
                }

                // The plural form is checked after the singular, so "fileids" never meets the
                // first test; only non-empty string items of the array are gathered.
                if (normalizedKey.EndsWith("fileids") && nested.IsArray)
                {
                    foreach (var item in nested.AsArray.Where(item => item.IsString && !string.IsNullOrEmpty(item.AsString)))
                    {
                        fileIds.Add(item.AsString);
                    }

                    continue;
                }

                // Other keys are walked recursively, so references at any depth in nested
                // documents and arrays are found.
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
        var dto = LiteDtoConverters.ToGenericDto(BsonMapper.Global.ToObject<MeasurementComponentLiteDto>(componentDocument));
        CollectFileReferences(dto, fileIds);
    }

    private static void CollectFileReferences(MeasurementComponentGenericDto dto, HashSet<string> fileIds)
    {
        foreach (var child in dto.Components ?? new List<MeasurementComponentGenericDto>())
        {
            // Only direct children are checked for file data; the root component's own data is
            // never inspected.
            if (child.Data is FileReferenceDataGenericDto fileReference && !string.IsNullOrEmpty(fileReference.FileIdentifier))
            {
                fileIds.Add(fileReference.FileIdentifier);
            }

            // Recursion happens only when a child has components, so the walk stops at leaves.
            if (child.Components?.Count > 0)
            {
                CollectFileReferences(child, fileIds);
            }
        }
    }

    public async Task<long> CompactDatabase()
    {
        // Passing null options rebuilds with the current settings.
        return await ix.RebuildAsync(null);
    }

    public async Task ChangeDatabasePassword(string password)
    {
        // Rebuilding with new options re-encrypts the whole file under the given password.
        await ix.RebuildAsync(new RebuildOptions { Password = password });
    }

    public Task<OrphanScanResult> ScanOrphans(string vaultId, CancellationToken cancellationToken = default)
    {
        return ProcessOrphans(vaultId, false, null, cancellationToken);
    }

    public Task<OrphanScanResult> CleanupOrphans(string vaultId, IProgress<double> progress = null, CancellationToken cancellationToken = default)
    {
        return ProcessOrphans(vaultId, true, progress, cancellationToken);
    }

    public async Task<int> DeleteMeasurementsInBundle(string vaultId, string bundleId)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        // Throws if bundleId is not a valid object id string.
        var bundleObjectId = new LiteDB.ObjectId(bundleId);
        return await collection.DeleteManyAsync(d => d["bundleId"].AsObjectId == bundleObjectId);
    }

    private async Task DeleteMeasurement(string measurementIdentifier, string vaultId)
    {
        var objectId = new ObjectId(measurementIdentifier);

        var measurementMetaCollection = await GetMeasurementsMetaCollection(vaultId);
        var componentCollection = await GetMeasurementsCollection(vaultId);

        // The meta entry is matched by its measurement object id and removed by its own id.
        var metaDoc = await measurementMetaCollection.FindOneAsync(predicate => predicate.MeasurementObjectId == objectId);
        if (metaDoc != null)
        {
            await measurementMetaCollection.DeleteAsync(metaDoc.ObjectId);
        }

        // File ids are gathered before the component is deleted, since the component is their only
        // source here.
        var fileIds = new HashSet<string>();
        var component = await componentCollection.FindByIdAsync(objectId);
        if (component != null)
        {
            CollectFileReferences(LiteDtoConverters.ToGenericDto(component), fileIds);
            await componentCollection.DeleteAsync(objectId);
        }

        // Runs even when nothing was found, with an empty set in that case.
        await PurgeUnreferencedFiles(vaultId, fileIds);
    }
}
