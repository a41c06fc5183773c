using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Jalsavo.Vault.Database;

/// <summary>
/// Image recipe, activation, and result persistence. Activations are
/// per-bundle records.
/// </summary>
public interface IImageRecipeDbService
{
    // Recipes are system-level (no per-vault scoping).
    Task<List<ImageRecipe>> GetRecipes();
    Task<ImageRecipe?> GetRecipe(string id);
    Task<ImageRecipe> AddRecipe(ImageRecipe recipe);
    Task UpdateRecipe(ImageRecipe recipe);
    Task<bool> DeleteRecipe(string id);

    // Activations + results are scoped to the open vault.
    Task<List<ImageRecipeActivation>> GetActivations(string vaultId, string bundleId);
    /// <summary>
    /// Unlike other Add methods here, this returns a nullable activation, so callers must handle a
    /// null result.
    /// </summary>
    Task<ImageRecipeActivation?> AddActivation(string vaultId, ImageRecipeActivation activation);
    Task UpdateActivation(string vaultId, ImageRecipeActivation activation);
    Task<bool> DeleteActivation(string vaultId, string id);

    /// <summary>
    /// Results come back as a dictionary, so at most one result per key is held for an activation.
    /// </summary>
    Task<Dictionary<string, ImageRecipeResult>> GetResultsForActivation(string vaultId, string activationId);
    Task UpsertResult(string vaultId, ImageRecipeResult result);
    /// <summary>
    /// Returns how many result rows were removed; zero when the activation had none.
    /// </summary>
    Task<int> DeleteResultsForActivation(string vaultId, string activationId);
}
