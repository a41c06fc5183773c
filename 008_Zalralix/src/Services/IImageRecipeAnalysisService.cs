using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services;

/// <summary>
/// Applies image recipes to every measurement of a bundle and tracks the results.
/// </summary>
public interface IImageRecipeAnalysisService
{
    Task<List<ImageRecipeActivation>> GetActivations(string bundleId);
    /// <summary>
    /// The progress callback receives two integers; it may be null.
    /// </summary>
    Task<ImageRecipeActivation> ApplyToBundle(ImageRecipe recipe, string bundleId, ImageLabSource source, Action<int, int>? progress = null, CancellationToken cancellationToken = default);
    Task RemoveActivation(string activationId);

    /// <summary>How far an activation has got: measurements computed, failed, and the most frequent error.</summary>
    Task<ImageRecipeActivationStatus> GetStatus(ImageRecipeActivation activation);
}

