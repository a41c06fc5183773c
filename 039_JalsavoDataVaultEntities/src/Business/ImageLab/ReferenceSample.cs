/*
 * One labelled reference sample, with optional type and product, a size range in micrometers, an
 * ordinal index, feature values keyed by name, and an optional PNG thumbnail.
 */
namespace Jalsavo.DataVault.Entities.Business.ImageLab;

public class ReferenceSample
{
	public string? Type { get; set; }
	public string? Product { get; set; }
	public string Label { get; set; } = "";
	public double? SizeRangeMinUm { get; set; }
	public double? SizeRangeMaxUm { get; set; }
	public double? OrdinalIndex { get; set; }
	public Dictionary<string, double> Features { get; set; } = [];
	public byte[]? ThumbnailPng { get; set; }
}
