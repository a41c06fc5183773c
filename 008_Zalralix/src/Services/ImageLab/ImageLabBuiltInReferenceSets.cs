/*
 * Builds the two built-in reference sets that the UI lists. Each set combines recipe steps, made
 * through the codec with an empty name from which only Steps is kept, a list of metric ids all
 * weighted 1, and its reference samples. One set is ordinal, with six numbered samples. The other
 * is categorical, with eleven product samples.
 */
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab.Steps;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.ImageLab;

/// Built-in known-result reference sets — the UI list reads these.
public static class ImageLabBuiltInReferenceSets
{
    /// <summary>
    /// The recipe name is thrown away, since only Steps is returned, so an empty string is enough.
    /// Each call builds a new list.
    /// </summary>
    private static List<ImageRecipeStep> CoarsenessRecipe() => ImageLabRecipeCodec.ToRecipe(
        string.Empty,
        new ImageLabStep[]
        {
            new ParticleCharacterizationStep
            {
                // These match the "Coarseness (dark field)" built-in recipe; keep the two in step
                // by hand.
                ForegroundIsBright = true,
                UseWatershed = true,
                WatershedStrength = 0.45,
                MinAreaPixels = 15,
            },
        }).Steps;

    /// <summary>
    /// Mirrors "Alu pigment (bright field)": a kernel-3 median blur first, then characterization
    /// with watershed strength 0.5 and a 30-pixel minimum area.
    /// </summary>
    private static List<ImageRecipeStep> AluRecipe() => ImageLabRecipeCodec.ToRecipe(
        string.Empty,
        new ImageLabStep[]
        {
            new MedianBlurStep { KernelSize = 3 },
            new ParticleCharacterizationStep
            {
                ForegroundIsBright = true,
                UseWatershed = true,
                WatershedStrength = 0.5,
                MinAreaPixels = 30,
            },
        }).Steps;

    /// <summary>
    /// Every id gets weight 1, so all listed metrics count equally; Weights("size.d50", "size.cv")
    /// gives two entries of weight 1. Repeated ids give repeated entries.
    /// </summary>
    private static List<ReferenceFeatureWeight> Weights(params string[] ids) =>
        ids.Select(id => new ReferenceFeatureWeight { MetricId = id, Weight = 1 }).ToList();

    /// <summary>
    /// Enumerable.Range(1, 6) yields 1 through 6, so the labels run "Nr 1" to "Nr 6" and
    /// OrdinalIndex equals the number in each label.
    /// </summary>
    private static ReferenceSet JaltaVanCoarseness() => new()
    {
        Name = "JaltaVan Coarseness Index",
        Mode = ReferenceSetMode.Ordinal,
        Modality = ImagingModality.DarkField,
        RecipeSteps = CoarsenessRecipe(),
        FeatureWeights = Weights("size.areaWeightedDiameter", "size.d50", "size.d90", "size.d10", "particles.numberDensity"),
        References = Enumerable.Range(1, 6)
            .Select(index => new ReferenceSample { Label = $"Nr {index}", OrdinalIndex = index })
            .ToList(),
    };

    /// <summary>
    /// Eleven samples; Type is null for "046", and each sample keeps its size range in µm.
    /// </summary>
    private static ReferenceSet TalrevanAluTypes() => new()
    {
        Name = "Talrevan Alu-Typen",
        Mode = ReferenceSetMode.Categorical,
        Modality = ImagingModality.BrightField,
        RecipeSteps = AluRecipe(),
        FeatureWeights = Weights(
            "shape.meanCircularity",
            "shape.meanSolidity",
            "shape.meanAspect",
            "size.d50",
            "size.areaWeightedDiameter",
            "size.cv"),
        References =
        [
            Talrevan("040", "Eckart Stapa Christel Super", "CF", 5, 31),
            Talrevan("042", "Schlenk Alushine VP6600", "SD", 18, 18),
            Talrevan("045", "Eckart Stapa Metallux 2192", "SD", 7, 26),
            Talrevan("046", "Eckart Stapa VP Nr. 58485/G", null, 6, 21),
            Talrevan("048", "Eckart Stapa IL Hydrolan 2192", "SD", 9, 15),
            Talrevan("092", "Eckart Stapa Metallux R 476", "CF", 6, 38),
            Talrevan("093", "Eckart Stapa Metallux R 217", "SD", 14, 52),
            Talrevan("094", "Eckart Stapa Metallux R 214", "SD", 18, 53),
            Talrevan("095", "Eckart Metallure L 55700", "VMP", 10, 10),
            Talrevan("096", "Eckart Silvershine S 1100", "SD", 6, 15),
            Talrevan("097", "Eckart Stapa Metallux R 212", "SD", 34, 78),
        ],
    };

    /// <summary>
    /// The label is the code with "xxx." in front, so "040" becomes "xxx.040". The sizes are stored
    /// as given; for "042" and "095" the minimum equals the maximum.
    /// </summary>
    private static ReferenceSample Talrevan(
        string code,
        string product,
        string? type,
        double sizeMin,
        double sizeMax) => new()
        {
            Label = $"xxx.{code}",
            Product = product,
            Type = type,
            SizeRangeMinUm = sizeMin,
            SizeRangeMaxUm = sizeMax,
        };

    /// <summary>
    /// Both builder methods run once, at type initialization, so every reader shares these two
    /// ReferenceSet instances and their lists.
    /// </summary>
    public static IReadOnlyList<ReferenceSet> All { get; } = new[] { JaltaVanCoarseness(), TalrevanAluTypes() };
}
