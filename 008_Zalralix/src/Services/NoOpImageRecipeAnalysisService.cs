using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services;

/// <summary>
/// Stand-in <see cref="IImageRecipeAnalysisService"/> for hosts that ship no
/// real Image Lab: no activations are listed, applying a recipe returns an
/// empty activation, and removal does nothing.
/// </summary>
public class NoOpImageRecipeAnalysisService : IImageRecipeAnalysisService
{
    public Task<List<ImageRecipeActivation>> GetActivations(string bundleId)
        => Task.FromResult(new List<ImageRecipeActivation>());

    /// <summary>
    /// Progress is never reported and the returned activation is new and unsaved, with nothing
    /// applied.
    /// </summary>
    public Task<ImageRecipeActivation> ApplyToBundle(ImageRecipe recipe, string bundleId, ImageLabSource source, Action<int, int>? progress = null, CancellationToken cancellationToken = default)
        => Task.FromResult(new ImageRecipeActivation());

    public Task RemoveActivation(string activationId)
        => Task.CompletedTask;

    public Task<ImageRecipeActivationStatus> GetStatus(ImageRecipeActivation activation)
        => Task.FromResult(new ImageRecipeActivationStatus(0, 0, null, false, false));
}
