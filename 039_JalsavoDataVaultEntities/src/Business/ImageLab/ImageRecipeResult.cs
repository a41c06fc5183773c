/*
 * Holds the computed values for one activation and one measurement, keyed by metric id, with
 * warnings and a compute time; a non-null Error marks a failed computation.
 */
namespace Jalsavo.DataVault.Entities.Business.ImageLab;

public class ImageRecipeResult
{
	public string? Identifier { get; set; }

	public string ActivationId { get; set; } = "";
	public string MeasurementId { get; set; } = "";
	public string RecipeHash { get; set; } = "";

	/// <summary>metricId → value.</summary>
	public Dictionary<string, double> Values { get; set; } = [];

	public List<string> Warnings { get; set; } = [];
	public DateTimeOffset ComputedAt { get; set; } = DateTimeOffset.UtcNow;
	/// <summary>Failure reason; null = success.</summary>
	public string? Error { get; set; }
}
