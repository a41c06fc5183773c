using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Exceptions;

namespace Database.Lite.Services;

/// <summary>
/// Embedded key/value database based on LiteDb. Use the Async API.
/// </summary>
/// <remarks>Using one datastore and one collection for config data, as this data is referenced for each individual reading</remarks>
/// <param name="database">The shared main database.</param>
public class SchemaLiteDbService(LiteDatabaseAsync database) : ISchemaDbService
{
    // data access object for LiteDB
    private readonly LiteDatabaseAsync _database = database;

    #region Lifecycle Methods
    #endregion

    #region Interface Methods

    /// <summary>
    /// Getting the collection is synchronous and only wrapped in a completed task. That is why
    /// every caller awaits twice: once for the collection and once for the query.
    /// </summary>
    private Task<ILiteCollectionAsync<DeviceSchemaLiteDto>> GetSchemasCollection(string vaultId) => Task.FromResult(_database.GetCollection<DeviceSchemaLiteDto>($"schemas_{vaultId}"));
    
    /// <summary>
    /// Gets a list of all persisted device schemas
    /// </summary>
    /// <param name="vaultId">The vault id.</param>
    /// <returns></returns>
    public async Task<IEnumerable<DeviceSchema>> GetSchemas(string vaultId)
    {
        // Every schema in the vault is loaded and converted. An empty collection yields an empty
        // sequence, not null.
        return (await (await GetSchemasCollection(vaultId)).Query().ToListAsync()) is { } dtos
            ? dtos.Select(dto => dto.ToEntity())
            : [];
    }

    public async Task<DeviceSchema?> GetSchema(string vaultId, string id)
    {
        return (await (await GetSchemasCollection(vaultId)).FindByIdAsync(new ObjectId(id))) is { } dto ? dto.ToEntity() : null;
    }

    /// <summary>
    /// Gets a schema by its measurement hash value.
    /// </summary>
    /// <param name="vaultId">The vault id.</param>
    /// <param name="hash">Measurement hash.</param>
    /// <returns>Schema or null</returns>
    /// <remarks>Technically a management collection of hashes should be maintained for better performance</remarks>
    public async Task<DeviceSchema?> GetSchemaByHash(string vaultId, string hash)
    {
        // Each schema holds a list of hashes, and the first schema whose list contains the value
        // is returned. If several schemas share a hash, this code does not decide which one wins.
        return (await (await GetSchemasCollection(vaultId)).FindOneAsync(schema => schema.Hashes.Contains(hash))) is
            { } dto
            ? dto.ToEntity()
            : null;
    }

    public async Task<DeviceSchema> AddSchema(string vaultId, DeviceSchema schema)
    {
        var dto = schema.ToLiteDto();
        // The generated key is written back so the returned schema carries its new identifier. The
        // cast assumes ObjectId keys.
        dto.ObjectId = (ObjectId)await (await GetSchemasCollection(vaultId)).InsertAsync(dto);
        return dto.ToEntity();
    }

    public async Task UpdateSchema(string vaultId, DeviceSchema schema)
    {
        // cannot continue without an id
        if (string.IsNullOrEmpty(schema.Identifier))
            throw new VaultException("Cannot update schema without an identifier.");

        var collection = await GetSchemasCollection(vaultId);
        var dto = schema.ToLiteDto();
        // The update result is discarded, so a schema id with no stored document produces no
        // error.
        await collection.UpdateAsync(dto);
    }

    /// <summary>
    /// Delete a persisted schema.
    /// </summary>
    /// <param name="vaultId">The vault id.</param>
    /// <param name="id"></param>
    /// <returns>True if successful</returns>
    public async Task<bool> DeleteSchema(string vaultId, string id)
    {
        // Returns false when no schema had this id. A malformed id throws while it is being
        // parsed.
        return await (await GetSchemasCollection(vaultId)).DeleteAsync(new ObjectId(id));
    }

    #endregion

}
