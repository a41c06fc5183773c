/*
 * Lists, saves and deletes reference sets through the database provider's reference-set store,
 * waiting for the provider to finish initializing before each call; saving stamps the current UTC
 * time and picks add or update by whether the set has an identifier.
 */
using Jalsavo.DataVault.Entities.Business.ImageLab;

using Zalralix.Services;
using System.Threading.Tasks;

namespace Zalralix.NativeCore.Services;

public class ReferenceSetService : IReferenceSetService
{
    private IDbProvider _dbProvider;
    
    public ReferenceSetService(IDbProvider dbProvider)
    {
        _dbProvider = dbProvider;
    }
    
    /// <inheritdoc />
    public async Task<List<ReferenceSet>> GetReferenceSets()
    {
        await _dbProvider.WaitForInitialization();
        return await _dbProvider.ReferenceSetDb.GetReferenceSets();
    }
    
    /// <inheritdoc />
    public async Task<ReferenceSet> SaveReferenceSet(ReferenceSet set)
    {
        await _dbProvider.WaitForInitialization();
        // Stamped before the branch, so both new and existing sets carry the save time.
        set.UpdatedAt = DateTimeOffset.UtcNow;
        
        // A null or empty identifier means a new set, and the add call's returned set is passed
        // back; an update returns the caller's own instance.
        if (string.IsNullOrEmpty(set.Identifier))
        {
            return await _dbProvider.ReferenceSetDb.AddReferenceSet(set);
        }

        await _dbProvider.ReferenceSetDb.UpdateReferenceSet(set);
        return set;

    }
    
    /// <inheritdoc />
    public async Task DeleteReferenceSet(string id)
    {
        await _dbProvider.WaitForInitialization();
        await _dbProvider.ReferenceSetDb.DeleteReferenceSet(id);
    }
}
