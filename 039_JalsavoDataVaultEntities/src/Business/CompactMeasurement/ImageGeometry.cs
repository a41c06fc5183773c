using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Serializable geometry of one measurement image's color field: the undistorted real-world black box.
/// All fields are optional; consumers that require a value treat its absence as calibration-unavailable.
/// </summary>
public record ImageGeometry(
	double? MillimetersPerPixel,
	int? X = null,
	int? Y = null,
	int? Width = null,
	int? Height = null,
	int? SourceWidth = null,
	int? SourceHeight = null)
{
	/// <summary>
	/// Builds a geometry from processed image metadata. Returns <see langword="null"/> when neither a
	/// valid scale nor a region is present, so consumers see the field as absent rather than empty.
	/// </summary>
	public static ImageGeometry? From(FileMetadata? metadata)
	{
		ImageMetadata? image = metadata?.Image;
		// A scale of zero or below counts as absent, so consumers never divide by a zero or
		// negative millimeters-per-pixel value.
		var scale = image?.Scale?.MillimetersPerPixel is { } mmPerPixel && mmPerPixel > 0
			? mmPerPixel
			: (double?)null;
		ImageRegionMetadata? region = image?.Region;
		// A region without a scale still yields a geometry, with a null scale alongside the region
		// fields.
		if (scale is null && region is null) return null;
		return new ImageGeometry(
			scale,
			region?.X,
			region?.Y,
			region?.Width,
			region?.Height,
			region?.SourceWidth,
			region?.SourceHeight);
	}
}
