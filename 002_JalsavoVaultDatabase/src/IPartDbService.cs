/*
 * Declares vault-scoped create, read, update and delete operations for parts, where single lookups
 * return a nullable part.
 */
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Jalsavo.Vault.Database;

public interface IPartDbService
{
    Task<IEnumerable<Part>> GetParts(string vaultId);
    Task<Part?> GetPart(string vaultId, string id);
    Task<Part> AddPart(string vaultId, Part part);
    Task UpdatePart(string vaultId, Part part);
    Task<bool> DeletePart(string vaultId, string id);
}
