/*
 * Groups reference samples under a name, with a mode and a separate modality, a list of recipe
 * steps and per-metric feature weights; creation and update times default to UTC now.
 */
namespace Jalsavo.DataVault.Entities.Business.ImageLab;

public class ReferenceSet
{
	public string? Identifier { get; set; }

	public string Name { get; set; } = "";
	public ReferenceSetMode Mode { get; set; }

	/// <summary>
	/// Optional reference modality discriminator, independent of <see cref="Mode"/>.
	/// </summary>
	public ImagingModality Modality { get; set; }

	public List<ImageRecipeStep> RecipeSteps { get; set; } = [];
	public List<ReferenceFeatureWeight> FeatureWeights { get; set; } = [];
	public List<ReferenceSample> References { get; set; } = [];
	public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
	public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
