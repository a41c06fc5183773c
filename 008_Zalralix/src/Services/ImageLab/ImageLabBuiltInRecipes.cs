/*
 * Holds the fixed set of named recipes offered as built-ins. Each recipe is turned into an
 * ImageRecipe by ImageLabRecipeCodec.ToRecipe from a name and an ordered array of step objects
 * with their parameters set inline.
 */
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab.Steps;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.ImageLab;

/// Curated built-in parameterized recipes.
public static class ImageLabBuiltInRecipes
{
    /// <summary>
    /// The array is built once, when the type is first used, and every caller gets the same list.
    /// Steps run in array order, so in "Particle count" the 3-pixel median blur comes before the
    /// count.
    /// </summary>
    public static IReadOnlyList<ImageRecipe> All { get; } = new[]
    {
        ImageLabRecipeCodec.ToRecipe("Hair Lustre", [new LustreAnalysisStep()]),
        ImageLabRecipeCodec.ToRecipe(
            "Particle count",
            [new MedianBlurStep { KernelSize = 3 }, new ParticleCountStep()]),
        ImageLabRecipeCodec.ToRecipe("Particle morphology & distribution", [new ParticleCharacterizationStep()]),
        ImageLabRecipeCodec.ToRecipe("Coarseness (dark field)",
        [
            new ParticleCharacterizationStep
            {
                // These are the same values CoarsenessRecipe uses in ImageLabBuiltInReferenceSets;
                // a change here does not carry over there.
                ForegroundIsBright = true, UseWatershed = true, WatershedStrength = 0.45, MinAreaPixels = 15,
            },
        ]),
        ImageLabRecipeCodec.ToRecipe("Alu pigment (bright field)",
        [
            new MedianBlurStep { KernelSize = 3 },
            new ParticleCharacterizationStep
            {
                ForegroundIsBright = true, UseWatershed = true, WatershedStrength = 0.5, MinAreaPixels = 30,
            },
        ]),
    };
}
