/*
 * Passes part and image operations to the provider's database and file storage, scoped to the
 * provider's current vault id. Creates and updates set LastModified to local time before saving.
 * OnPartsChanged is raised after any create or update that did not throw, and after a delete only
 * when it removed something.
 */
using Jalsavo.DataVault.Entities.Business.Jobs;
using Zalralix.Services;
using Jalsavo.Vault.Database;

namespace Zalralix.NativeCore.Services;

public class PartService : IPartService
{
    private IDbProvider _dbProvider;

    public PartService(IDbProvider dbProvider)
    {
        _dbProvider = dbProvider;
    }
    
    private IPartDbService Database => _dbProvider.PartDb;
        
    /// <summary>
    /// This is read on every call, so a vault id set after construction is picked up, and any call
    /// made before one is set throws.
    /// </summary>
    private string VaultId => _dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");

    public Task<IEnumerable<Part>> GetParts() => Database.GetParts(VaultId);
    public Task<Part?> GetPart(string id) => Database.GetPart(VaultId, id);
    public async Task<Part> CreatePart(Part part)
    {
        part.LastModified = DateTime.Now;
        var created = await Database.AddPart(VaultId, part);
        // The event fires only after the await completes, so a failed insert raises nothing.
        OnPartsChanged?.Invoke();
        return created;
    }

    public async Task UpdatePart(Part part)
    {
        part.LastModified = DateTime.Now;
        await Database.UpdatePart(VaultId, part);
        OnPartsChanged?.Invoke();
    }

    public async Task<bool> DeletePart(string id)
    {
        var deleted = await Database.DeletePart(VaultId,id);
        if (deleted)
        {
            OnPartsChanged?.Invoke();
        }
        return deleted;
    }
    
    public async Task<string> StoreImage(byte[] data, string mimeType)
    {
         var attachment = await _dbProvider.FileStorage.StoreFile(VaultId, data, mimeType);
         // Only the identifier of the stored attachment is returned to the caller.
         return attachment.Item1.Identifier;
    }
    
    public event System.Action? OnPartsChanged;
}
