using Jalsavo.DataVault.Entities.Business.ImageLab;
using Zalralix.Services;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Persists <see cref="ImageRecipe"/>s in the active database.
/// </summary>
public class ImageRecipeService(IDbProvider dbProvider) : IImageRecipeService
{
    private IDbProvider _db = dbProvider;

    /// <summary>
    /// All recipes of the active database.
    /// </summary>
    public async Task<List<ImageRecipe>> GetRecipes()
    {
        await _db.WaitForInitialization();
        return await _db.ImageRecipeDb.GetRecipes();
    }

    /// <summary>
    /// Creates the recipe (no identifier yet) or overwrites it; the return
    /// value carries the identifier in both cases.
    /// </summary>
    public async Task<ImageRecipe> SaveRecipe(ImageRecipe recipe)
    {
        // Stamped before the branch, so new and updated recipes both carry the save time in UTC.
        await _db.WaitForInitialization();
        recipe.UpdatedAt = DateTimeOffset.UtcNow;

        // A null or empty identifier means the recipe was never stored; only the store assigns
        // one.
        if (string.IsNullOrEmpty(recipe.Identifier))
        {
            return await _db.ImageRecipeDb.AddRecipe(recipe);
        }

        // The update returns nothing, so the passed recipe, already holding its identifier, is
        // returned.
        await _db.ImageRecipeDb.UpdateRecipe(recipe);
        return recipe;
    }

    /// <summary>
    /// Removes a recipe.
    /// </summary>
    public async Task DeleteRecipe(string id)
    {
        // Every database call waits for initialization so it never reaches an unopened store.
        await _db.WaitForInitialization();

        await _db.ImageRecipeDb.DeleteRecipe(id);
    }
}
