namespace Jalsavo.DataVault.Entities.Business.Jobs;

public record PartPoint
{
	/// <summary>
	/// PointId is required. Name may stay empty.
	/// </summary>
	public required string PointId { get; set; }
	public string Name { get; set; } = "";

	/// <summary>
	/// X and Y are plain doubles with no unit or bounds set here.
	/// </summary>
	public double X { get; set; }

	public double Y { get; set; }

	/// <summary>
	/// Suggested metric ids for this point's measurement.
	/// </summary>
	public List<string> DefaultMetricIds { get; set; } = [];

	public string? DefaultReferenceId { get; set; }
	/// <summary>
	/// RepeatCount defaults to one measurement per point.
	/// </summary>
	public int RepeatCount { get; set; } = 1;
}
