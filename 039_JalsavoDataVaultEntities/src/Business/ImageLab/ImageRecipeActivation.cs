/*
 * Records a recipe applied to a labelled source inside a measurement bundle, noting whether the
 * source is a heightmap. It keeps the recipe's id, name and hash, and the metrics it yields, each
 * with a key, a label and an optional unit.
 */
namespace Jalsavo.DataVault.Entities.Business.ImageLab;

public class ImageRecipeActivation
{
	public string? Identifier { get; set; }

	/// <summary>MeasurementBundle Identifier.</summary>
	public string BundleId { get; set; } = "";

	public string RecipeId { get; set; } = "";
	public string RecipeName { get; set; } = "";

	public string SourceId { get; set; } = "";
	public string SourceLabel { get; set; } = "";
	public bool SourceIsHeightmap { get; set; }
	/// <summary>
	/// A hash field of the same name is also stored on each ImageRecipeResult.
	/// </summary>
	public string RecipeHash { get; set; } = "";
	public List<ImageRecipeActivationMetric> Metrics { get; set; } = [];
	public DateTimeOffset AppliedAt { get; set; } = DateTimeOffset.UtcNow;
}

public class ImageRecipeActivationMetric
{
	public string Key { get; set; } = "";
	public string Label { get; set; } = "";
	public string? Unit { get; set; }
}
