using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;

namespace Database.Lite.Services;

/// <summary>
/// Embedded key/value database based on LiteDb. Use the Async API.
/// </summary>
/// <remarks>Using one datastore and one collection based on the Part identifier</remarks>
/// <param name="database"></param>
public class PartLiteDbService(LiteDatabaseAsync database) : IPartDbService
{
    // data access object for LiteDB
    private readonly LiteDatabaseAsync _database = database;

    /// <summary>
    /// Each vault gets its own collection named "parts_" plus the vault id. For example, vault "a1"
    /// maps to "parts_a1".
    /// </summary>
    private ILiteCollectionAsync<PartLiteDto> GetCollection(string vaultId) => _database.GetCollection<PartLiteDto>($"parts_{vaultId}");

    #region Lifecycle Methods
    #endregion

    #region Interface Methods
    /// <summary>
    /// Gets a list of all persisted parts
    /// </summary>
    /// <param name="vaultId">The vault id.</param>
    /// <returns></returns>
    public async Task<IEnumerable<Part>> GetParts(string vaultId)
    {
        return await GetCollection(vaultId).Query().ToEnumerableAsync() is { } dtos
            ? dtos.Select(dto => dto.ToEntity())
            : [];
    }

    public async Task<Part?> GetPart(string vaultId, string id)
    {
        // new ObjectId(id) parses the id string, so a malformed id throws instead of yielding
        // null.
        return await GetCollection(vaultId).FindByIdAsync(new ObjectId(id)) is { } dto ? dto.ToEntity() : null;
    }

    public async Task<Part> AddPart(string vaultId, Part part)
    {
        var dto = part.ToLiteDto();
        // InsertAsync returns the generated key as a BsonValue, and the cast assumes documents are
        // keyed by ObjectId. Writing it back gives the returned entity its new identifier.
        dto.ObjectId = (ObjectId)await GetCollection(vaultId).InsertAsync(dto);
        return dto.ToEntity();
    }

    public async Task UpdatePart(string vaultId, Part part)
    {
        // Updates match documents by id, so an entity without an identifier could not be located.
        if (string.IsNullOrEmpty(part.Identifier))
            throw new VaultException("Cannot update a part without an identifier.");

        // UpdateAsync reports false when no document has that id. The result is discarded here, so
        // updating a missing part raises no error.
        await GetCollection(vaultId).UpdateAsync(part.ToLiteDto());
    }

    /// <summary>
    /// Delete a persisted part.
    /// </summary>
    /// <param name="vaultId">The vault id.</param>
    /// <param name="id"></param>
    /// <returns>True if successful</returns>
    public async Task<bool> DeletePart(string vaultId, string id)
    {
        return await GetCollection(vaultId).DeleteAsync(new ObjectId(id));
    }

    #endregion

}
