/*
 * GraphCoord is one X/Y point, and Graphs holds chart data for several LED metrics and two scratch
 * metrics. Each metric has a histogram list and a bell curve list, and every entry in a list is an
 * array of points.
 */
namespace Zalralix.Services;

/// <summary>
/// Represents a single point in a graph with X/Y coordinates.
/// </summary>
public record GraphCoord(double X, double Y);

/// <summary>
/// Stores graph data.
/// </summary>
public record Graphs
{
	/// <summary>
	/// Every list starts as an empty collection, so a new Graphs has no null lists, though the
	/// public setters can still replace them.
	/// </summary>
	public List<GraphCoord[]> LedVisibilityHistogramData { get; set; } = [];
	public List<GraphCoord[]> LedVisibilityBellCurveData { get; set; } = [];
	public List<GraphCoord[]> LedAreaHistogramData { get; set; } = [];
	public List<GraphCoord[]> LedAreaBellCurveData { get; set; } = [];
	public List<GraphCoord[]> LedHueHistogramData { get; set; } = [];
	public List<GraphCoord[]> LedHueBellCurveData { get; set; } = [];
	public List<GraphCoord[]> LedBrightnessHistogramData { get; set; } = [];
	public List<GraphCoord[]> LedBrightnessBellCurveData { get; set; } = [];
	public List<GraphCoord[]> ScratchLengthHistogramData { get; set; } = [];
	public List<GraphCoord[]> ScratchLengthBellCurveData { get; set; } = [];
	public List<GraphCoord[]> ScratchVisibilityHistogramData { get; set; } = [];
	public List<GraphCoord[]> ScratchVisibilityBellCurveData { get; set; } = [];
}
