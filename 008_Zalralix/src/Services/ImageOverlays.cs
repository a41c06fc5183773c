using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// Resolves which optional filter images are overlay-eligible for a measurement.
/// 
/// <format type="text/markdown"><![CDATA[
/// ## ImageOverlays
/// 
/// <dl>
///   <dt>Img0012</dt>
///   <dd>Features overlay.</dd>
///   <dt>Img0013</dt>
///   <dd>Waviness overlay.</dd>
/// </dl>
/// ]]></format>
/// </summary>
public static class ImageOverlays
{
	private static readonly (string SourceId, string LabelKey)[] OverlaySources =
	[
		("Img0012", "Features"),
		("Img0013", "Waviness"),
	];

	/// <summary>
	/// Img0008 is a texture source only, never offered as an overlay.
	/// </summary>
	private static readonly (string SourceId, string LabelKey)[] TextureSources =
	[
		("Img0008", "Surface"),
		("Img0012", "Features"),
		("Img0013", "Waviness"),
	];

	/// <summary>
	/// Every eligible overlay for the measurement, optionally omitting the image already painted as
	/// the base (a filter image cannot overlay itself).
	/// </summary>
	public static List<OverlayOption> For(CompactMeasurement measurement, string? excludeSourceId = null) =>
		Resolve(measurement, OverlaySources, excludeSourceId);

	/// <summary>
	/// Every image of the measurement that can serve as a texture source.
	/// </summary>
	public static List<OverlayOption> TextureSourcesFor(CompactMeasurement measurement) =>
		Resolve(measurement, TextureSources, null);

	private static List<OverlayOption> Resolve(CompactMeasurement measurement, (string SourceId, string LabelKey)[] sources, string? excludeSourceId)
	{
		var overlays = new List<OverlayOption>();
		// Options keep the order of the source table, so a source missing from the measurement
		// drops out without shifting labels.
		foreach (var (sourceId, labelKey) in sources)
		{
			// Only a non-null exclude id can match, since every source id in the tables is a
			// literal; texture lookups pass null and so skip nothing.
			if (sourceId == excludeSourceId)
			{
				continue;
			}

			var collection = measurement.Files.FirstOrDefault(collection => collection.SourceId == sourceId);
			// Takes the first file whose MIME type starts with "image/"; a file with a null MIME
			// type never qualifies, and a source with no such file adds no option.
			var image = collection?.Files.FirstOrDefault(f => f.MimeType?.StartsWith("image/") ?? false);
			if (image is not null)
			{
				overlays.Add(new OverlayOption(sourceId, labelKey, image));
			}
		}

		return overlays;
	}
}
