/*
 * Declares vault-scoped persistence for device schemas, with a lookup by hash alongside the list,
 * id lookup, add, update and delete operations.
 */
using Jalsavo.DataVault.Entities.Business.Schemas;

namespace Jalsavo.Vault.Database;

public interface ISchemaDbService
{
    Task<IEnumerable<DeviceSchema>> GetSchemas(string vaultId);
    Task<DeviceSchema?> GetSchema(string vaultId, string id);
    /// <summary>
    /// The result is nullable, so callers must handle a hash that matches no stored schema.
    /// </summary>
    Task<DeviceSchema?> GetSchemaByHash(string vaultId, string hash);
    Task<DeviceSchema> AddSchema(string vaultId, DeviceSchema schema);
    Task UpdateSchema(string vaultId, DeviceSchema schema);
    Task<bool> DeleteSchema(string vaultId, string id);
}
