using Jalsavo.DataVault.Entities.Business.Schemas;

namespace Zalralix.NativeCore.Services;

/// <summary>Looks a device schema up online by the hash of its metric ids.</summary>
public interface ISchemaStoreClient
{
    Task<DeviceSchema?> TryFetchSchema(string hash, CancellationToken cancellationToken = default);
}
