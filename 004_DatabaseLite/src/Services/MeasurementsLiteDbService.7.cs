using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Vaults;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.DataVault.Entities.Helpers;
using Jalsavo.Vault.Database;
using System.Linq.Expressions;

namespace Database.Lite.Services;

/// <summary>
/// LiteDB implementation so sqlite for for smaller vaults
/// </summary>
public partial class MeasurementsLiteDbService : IMeasurementsDbService
{
    private async Task<int> GetCompactMeasurementDocumentCountBundle(string vaultId, IReadOnlyCollection<CompactFieldFilter> filters, 
        string measurementBundleId)
    {
        var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
        
        // A null or empty filter set counts every compact measurement in the bundle.
        if(filters == null || filters.Count == 0)
            return await collection.CountAsync(dto => dto["bundleId"].AsObjectId == new ObjectId(measurementBundleId));
        
        // With filters, the bundle match runs first and each field filter narrows the query
        // further before counting.
        return await ApplyFieldFilters(collection
                .Query()
                .Where($"$.bundleId = @0", new ObjectId(measurementBundleId)), filters)
            .CountAsync();
    
    }
    
    public async Task<(MeasurementComponent, MeasurementMeta)> GetMeasurementWithMeta(string vaultId, 
        string sourceIdentifier, bool loadFiles = false)
    {
        // The meta is fetched first because it supplies the measurement identifier used for the
        // second lookup.
        var measurementMeta = await GetMeasurementMetaBySourceIdentifier(vaultId, sourceIdentifier: sourceIdentifier);

        var measurement = await GetMeasurement(vaultId, measurementMeta.MeasurementIdentifier, loadFiles: loadFiles);

        return (measurement, measurementMeta);
    }
    
    public async Task<MeasurementMeta> GetMeasurementMetaById(string vaultId, string measurementId)
    {
        var collection = await GetMeasurementsMetaCollection(vaultId);
        var objectId = new ObjectId(measurementId);
        // A missing meta raises EntryNotFoundException rather than returning null.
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
        // The owner is part of the match, so a vault owned by someone else reports
        // EntryNotFoundException just like a missing one.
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
            // New children are gathered separately so the order of the children is kept exactly.
            var newChildren = new List<MeasurementComponentLiteDto>();
            foreach (var measurementComponent in dto.Components)
            {
                var data = measurementComponent.Data;

                if (data is FileReferenceDataGenericDto fileReference)
                {
                    var binaryData = GenericDtoConverters.ToGenericDto(new FileBinaryData
                    {
                        BinaryData = await fileStorageService.LoadFile(vaultId, fileReference.FileIdentifier, fileReference.HashData?.ToEntity()),
                        FileIdentifier = fileReference.FileIdentifier,
                        Filename = fileReference.Filename,
                        MimeType = fileReference.MimeType,
                        Metadata = fileReference.Metadata?.ToEntity(),
                        HashData = fileReference.HashData?.ToEntity(),
                    });
                    // A file reference becomes a BinaryFile component holding the loaded bytes.
                    // All other fields are copied unchanged from the stored child.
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

                // The recursion works on the original child, not on the copy made by the with
                // expression. A with expression copies the record shallowly, so the copy shares
                // the same Components list, and the nested swap shows through in the new child
                // too.
                if (measurementComponent.Components?.Count > 0)
                {
                    await LoadFiles(vaultId, measurementComponent);
                }
            }

            // Clearing and refilling only after the loop matters, because changing dto.Components
            // while the foreach runs over it would throw. The list object itself is kept, so any
            // holder of that reference sees the swapped children.
            dto.Components.Clear();
            dto.Components.AddRange(newChildren);
        }
    }
}
