/*
 * Manages device schemas. It looks them up by identifier or hash, creates, updates and deletes
 * them, provides built-in schemas, and exports and imports schemas, with OnSchemasChanged for
 * listeners.
 */
using Jalsavo.DataVault.Entities.Business.Schemas;

namespace Zalralix.Services;

public interface ISchemaService
{
    event Action? OnSchemasChanged;
    Task<IEnumerable<DeviceSchema>> GetAllSchemas();
    Task<DeviceSchema> GetSchema(string schemaId);
    Task<DeviceSchema> FindSchemaByHash(string hash);
    Task<DeviceSchema> ResolveSchema(string hash);
    Task<DeviceSchema> CreateSchema(DeviceSchema schema);
    Task UpdateSchema(DeviceSchema schema);
    Task<bool> DeleteSchema(string schemaId);
    /// <summary>
    /// GetBuiltInSchema returns one schema, while GetBuiltInSchemas returns a read-only list.
    /// </summary>
    Task<DeviceSchema> GetBuiltInSchema();
    Task<IReadOnlyList<DeviceSchema>> GetBuiltInSchemas();
    Task<bool> ExportSchema(string schemaId);
    Task<DeviceSchema> ImportSchema();
}
