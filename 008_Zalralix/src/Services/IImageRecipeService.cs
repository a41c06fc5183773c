/*
 * Loads, saves and deletes image recipes. The default GetRecipe reads the whole GetRecipes list
 * and returns the first recipe whose Identifier matches ordinally, or null if none does.
 */
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services;

public interface IImageRecipeService
{
    Task<List<ImageRecipe>> GetRecipes();
    Task<ImageRecipe> SaveRecipe(ImageRecipe recipe);
    Task DeleteRecipe(string id);

    /// <summary>The saved recipe with this identifier, or null.</summary>
    async Task<ImageRecipe?> GetRecipe(string id) =>
        (await GetRecipes()).FirstOrDefault(recipe => string.Equals(recipe.Identifier, id, StringComparison.Ordinal));
}
