using Jalsavo.DataVault.Entities.Business.Categories;

namespace Jalsavo.Vault.Database;

/// <summary>
/// Persistence for the Categories & Instances feature: the category shells,
/// the shared instance library and the instance graph. Rows live in the
/// per-vault database in dedicated tables.
/// </summary>
public interface ICategoryDbService
{
    /// <summary>
    /// Creates any of the four built-in system categories that are missing,
    /// seeded from the pre-feature hardcoded metadataOptions / author entries
    /// so existing vaults upgrade in place (their instances stay untouched —
    /// client-generated ids key both metadata and author assignments). Safe
    /// to call repeatedly and concurrently; existing system categories are
    /// never modified.
    /// </summary>
    Task EnsureSystemCategories(string vaultId);

    /// <summary>
    /// Category definition CRUD within one vault; EnsureSystemCategories brings the built-in
    /// categories into place.
    /// </summary>
    Task<List<CategoryDefinition>> GetCategories(string vaultId);
    Task<CategoryDefinition?> GetCategory(string vaultId, string categoryId);
    Task<CategoryDefinition> AddCategory(string vaultId, CategoryDefinition category);
    Task UpdateCategory(string vaultId, CategoryDefinition category);

    /// <summary>
    /// Deletes a user category. Returns false if the id is unknown or the
    /// category is a system category (those cannot be deleted).
    /// </summary>
    Task<bool> DeleteCategory(string vaultId, string categoryId);

    /// <summary>
    /// A null categoryId returns instances of every category.
    /// </summary>
    Task<List<CategoryInstance>> GetInstances(string vaultId, string? categoryId = null);
    Task<CategoryInstance?> GetInstance(string vaultId, string instanceId);
    Task<CategoryInstance> AddInstance(string vaultId, CategoryInstance instance);
    Task UpdateInstance(string vaultId, CategoryInstance instance);

    /// <summary>Deletes an instance and its links (graph cascade).</summary>
    Task<bool> DeleteInstance(string vaultId, string instanceId);

    /// <summary>
    /// Deletes every instance in a category and its links (the category's
    /// graph cascade). Returns the number of instances removed.
    /// </summary>
    Task<int> DeleteInstancesByCategory(string vaultId, string categoryId);

    /// <summary>
    /// Returns every link in the vault's instance graph.
    /// </summary>
    Task<List<CategoryLink>> GetLinks(string vaultId);

    /// <summary>
    /// Inserts the link atomically, normalized and de-duplicated (rejects no-ops,
    /// inverses and the other, near-duplicate path). Returns the persisted link.
    /// InvalidCategoryLinkException for a self-link or an inverse-pair link;
    /// CategoryLinkConflictException if it would duplicate an existing link.
    /// </summary>
    Task<CategoryLink> AddLink(string vaultId, string instanceAId, string instanceBId);
    /// <summary>
    /// Returns false when no link has that id.
    /// </summary>
    Task<bool> RemoveLink(string vaultId, string linkId);

    /// <summary>Removes every link touching an instance (manual link CRUD).</summary>
    Task<int> RemoveLinksForInstance(string vaultId, string instanceId);

    /// <summary>One-shot-migration ledger: has the named
    /// post-deploy settings migration already run for this vault?</summary>
    Task<bool> IsMigrationApplied(string vaultId, string migrationId);

    /// <summary>
    /// Records the migration id so that IsMigrationApplied reports it as already run.
    /// </summary>
    Task MarkMigrationApplied(string vaultId, string migrationId);
}
