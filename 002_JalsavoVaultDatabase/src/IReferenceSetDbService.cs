using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Jalsavo.Vault.Database;

/// <summary>
/// Reference / target set persistence. There's no per-vault scoping.
/// </summary>
public interface IReferenceSetDbService
{
    /// <summary>
    /// Takes no vault id, so every vault sees the same reference sets.
    /// </summary>
    Task<List<ReferenceSet>> GetReferenceSets();
    Task<ReferenceSet?> GetReferenceSet(string id);
    Task<ReferenceSet> AddReferenceSet(ReferenceSet set);
    Task UpdateReferenceSet(ReferenceSet set);
    Task<bool> DeleteReferenceSet(string id);
}
