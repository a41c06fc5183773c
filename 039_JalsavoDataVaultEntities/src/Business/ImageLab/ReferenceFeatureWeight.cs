/*
 * Pairs a metric id with a weight that defaults to 1.
 */
namespace Jalsavo.DataVault.Entities.Business.ImageLab;

public class ReferenceFeatureWeight
{
	public string MetricId { get; set; } = "";
	public double Weight { get; set; } = 1;
}
