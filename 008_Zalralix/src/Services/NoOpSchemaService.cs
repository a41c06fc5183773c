/*
 * Stands in for the schema service without doing anything: lookups and imports find nothing,
 * writes are not stored, deletes and exports report false, and one freshly built default schema is
 * offered as built in.
 */
using Jalsavo.DataVault.Entities.Business.Schemas;

namespace Zalralix.Services;

/// <summary>
/// No-op schema service.
/// All methods return empty/default values.
/// </summary>
public class NoOpSchemaService : ISchemaService
{
    /// <summary>
    /// The empty accessors discard handlers, so subscribers are never notified.
    /// </summary>
    public event Action? OnSchemasChanged { add { } remove { } }
    public Task<IEnumerable<DeviceSchema>> GetAllSchemas() => Task.FromResult<IEnumerable<DeviceSchema>>(Array.Empty<DeviceSchema>());
    public Task<DeviceSchema?> GetSchema(string? schemaId) => Task.FromResult<DeviceSchema?>(null);
    public Task<DeviceSchema?> FindSchemaByHash(string? hash) => Task.FromResult<DeviceSchema?>(null);
    public Task<DeviceSchema?> ResolveSchema(string? hash) => Task.FromResult<DeviceSchema?>(null);
    /// <summary>
    /// Hands back the given schema unchanged without storing it, so later lookups still return
    /// null.
    /// </summary>
    public Task<DeviceSchema> CreateSchema(DeviceSchema schema) => Task.FromResult(schema);
    public Task UpdateSchema(DeviceSchema schema) => Task.CompletedTask;
    public Task<bool> DeleteSchema(string? schemaId) => Task.FromResult(false);
    public Task<DeviceSchema?> GetBuiltInSchema() => Task.FromResult<DeviceSchema?>(new DeviceSchema { Name = "Default", IsBuiltIn = true });
    /// <summary>
    /// Wraps the one schema from GetBuiltInSchema in a one-element list; that method always returns
    /// a new instance.
    /// </summary>
    public async Task<IReadOnlyList<DeviceSchema>> GetBuiltInSchemas() => [(await GetBuiltInSchema())!];
    public Task<bool> ExportSchema(string? schemaId) => Task.FromResult(false);
    public Task<DeviceSchema?> ImportSchema() => Task.FromResult<DeviceSchema?>(null);
}
