using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services;

/// <summary>
/// Stores image recipes, saving by returning the stored copy.
/// </summary>
public interface IImageRecipeService
{
    Task<List<ImageRecipe>> GetRecipes();
    Task<ImageRecipe> SaveRecipe(ImageRecipe recipe);
    Task DeleteRecipe(string id);
}
