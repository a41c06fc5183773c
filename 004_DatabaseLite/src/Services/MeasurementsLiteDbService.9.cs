using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.File;
using Jalsavo.DataVault.Entities.Business.Markup;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.DataVault.Entities.Helpers;
using Jalsavo.DataVault.Is.Abstractions;
using Jalsavo.Patterns.Data;
using Jalsavo.Serialisation.Formats;
using Jalsavo.Vault.Database;

namespace Database.Lite.Services;

public partial class MeasurementsLiteDbService : IMeasurementsDbService
{
    /// <summary>
    /// Both bounds are inclusive; skip and limit apply after the time filter, in the collection's
    /// query order.
    /// </summary>
    public async Task<IEnumerable<MeasurementComponent>> GetMeasurements(string vaultId, int skip, int limit, DateTimeOffset startTime, DateTimeOffset endTime, bool loadFiles = false)
    {
        var collection = await GetMeasurementsCollection(vaultId);
        var dtos = (await collection
            .Query()
            .Where(predicate => (predicate.SourceTimestampNumeric >= startTime.ToNumeric()) &&
                                    (predicate.SourceTimestampNumeric <= endTime.ToNumeric())
            ).Skip(skip).Limit(limit)
            .ToListAsync()).Where(dto => dto != null);
        var entries = dtos as MeasurementComponentLiteDto[] ?? dtos.ToArray();

        // ToArray never yields null, so an empty window returns an empty sequence rather than
        // throwing.
        if (entries is null) throw new EntryNotFoundException();

        if (loadFiles)
        {
            entries = [.. entries];
            foreach (var dto in entries)
            {
                await LoadFiles(vaultId, dto);
            }
        }


        // Conversion is deferred; it runs each time the result is enumerated.
        var converted = entries.Select(dto => dto.ToGenericDto().ToEntity());
        return converted;
    }

    public async Task<IEnumerable<MeasurementMeta>> GetMeasurementsMeta(string vaultId, int skip, int limit, DateTimeOffset startTime, DateTimeOffset endTime)
    {
        var collection = await GetMeasurementsMetaCollection(vaultId);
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
    public async Task<IReadOnlyCollection<string>> PatchCategoryInstanceRef(
        string vaultId,
        IReadOnlyCollection<string> measurementIds,
        string categoryId,
        string metaFieldKey,
        string? instanceId,
        string? instanceName,
        ProvenancePerson? changedBy)
    {
        // One timestamp is shared by every change in the batch so the provenance entries line up.
        var stamp = System.DateTimeOffset.Now;
        var idFieldKey = Jalsavo.DataVault.Entities.Business.Categories.CategoryFields.IdFieldKey(categoryId);
        var rawCollection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        var metaCollection = await GetMeasurementsMetaCollection(vaultId);
        var changedIds = new HashSet<string>();

        foreach (var id in measurementIds)
        {
            // An id that is not a valid ObjectId string throws here and aborts the loop; earlier
            // ids stay updated, as nothing is rolled back.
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
                    doc.Remove(metaFieldKey);
                    doc.Remove(idFieldKey);
                }
                else
                {
                    // A null name is stored as an empty string so the field stays a string and the
                    // oldValue check above reads it back.
                    doc[metaFieldKey] = instanceName ?? "";
                    doc[idFieldKey] = instanceId;
                }

                // Must mirror the stored value: an empty name counts as a value, so removing a
                // field that held "" still differs from null and is recorded.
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

                // A raw document lacking bundleId, or holding a non-ObjectId there, makes this
                // cast throw after the update was already written.
                var bundleIdString = ((LiteDB.ObjectId)doc["bundleId"]).ToString();
                changedIds.Add(bundleIdString);
            }

            // Also update the MeasurementMetaLiteDto if present.
            var metaDto = await metaCollection.FindOneAsync(item => item.MeasurementObjectId == objectId);
            if (metaDto is not null)
            {
                var assignments = metaDto.CategoryAssignments ?? new Dictionary<string, string>();
                if (instanceId is null)
                {
                    assignments.Remove(categoryId);
                }
                else
                {
                    assignments[categoryId] = instanceId;
                }
                // An emptied assignment map is stored as null rather than an empty dictionary, so
                // "no assignments" has a single representation.
                metaDto.CategoryAssignments = assignments.Count == 0 ? null : assignments;
                await metaCollection.UpdateAsync(metaDto.ObjectId, metaDto);
            }
        }
        // Holds the bundleId of every measurement whose raw document was found, even when nothing
        // changed; duplicates in the input collapse because this is a set.
        return changedIds;
    }
}
