/*
 * Keeps reference sets in one collection, "reference_sets", that is shared by all vaults rather
 * than split per vault. Lookups and deletes parse the string id as an ObjectId. Listing returns
 * the sets sorted by name.
 */
using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;

namespace Database.Lite.Services;

/// <summary>
/// Embedded key/value database based on LiteDb. Use the Async API.
/// </summary>
public class ReferenceSetLiteDbService(LiteDatabaseAsync database) : IReferenceSetDbService
{
    private readonly LiteDatabaseAsync _database = database;

    private ILiteCollectionAsync<ReferenceSetLiteDto> GetCollection() =>
        _database.GetCollection<ReferenceSetLiteDto>("reference_sets");

    #region Lifecycle Methods
    #endregion

    #region Interface Methods

    public async Task<List<ReferenceSet>> GetReferenceSets()
    {
        var dtos = await GetCollection().Query().ToListAsync();
        // Sorting happens in memory after conversion and ignores case, so "alpha" comes before
        // "Beta" even though 'B' sorts before 'a' in ordinal order.
        return dtos
            .Select(dto => dto.ToEntity())
            .OrderBy(set => set.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<ReferenceSet?> GetReferenceSet(string id)
    {
        return await GetCollection().FindByIdAsync(new ObjectId(id)) is { } dto ? dto.ToEntity() : null;
    }

    public async Task<ReferenceSet> AddReferenceSet(ReferenceSet set)
    {
        var dto = set.ToLiteDto();
        dto.ObjectId = (ObjectId)await GetCollection().InsertAsync(dto);
        return dto.ToEntity();
    }

    public async Task UpdateReferenceSet(ReferenceSet set)
    {
        if (string.IsNullOrEmpty(set.Identifier))
            throw new VaultException("Cannot update a reference set without an identifier.");

        await GetCollection().UpdateAsync(set.ToLiteDto());
    }

    public async Task<bool> DeleteReferenceSet(string id)
    {
        // Returns false when no reference set has that id. An id that ObjectId cannot parse throws
        // instead.
        return await GetCollection().DeleteAsync(new ObjectId(id));
    }

    #endregion
}
