using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services;

/// <summary>
/// Stand-in <see cref="IImageRecipeService"/> for hosts that ship no real
/// Image Lab: no recipes are listed, saving hands the recipe back unchanged,
/// and deleting does nothing.
/// </summary>
public class NoOpImageRecipeService : IImageRecipeService
{
    public Task<List<ImageRecipe>> GetRecipes()
        => Task.FromResult(new List<ImageRecipe>());

    /// <summary>
    /// The recipe comes back as passed in, never null, but is not stored; GetRecipes stays empty.
    /// </summary>
    public Task<ImageRecipe?> SaveRecipe(ImageRecipe recipe)
        => Task.FromResult<ImageRecipe?>(recipe);

    public Task DeleteRecipe(string id)
        => Task.CompletedTask;
}
