using System.ComponentModel;
using System.IO;

namespace Zalralix.Services.Intents.Export;

/// <summary>
/// Writes one image of a measurement to a file, in the format the extension chooses: a height map as .x3p or .csv, an image as .png.
/// </summary>
/// <remarks>
/// <see cref="IOverwritingIntent"/> carries the confirmation on the value: only with Overwrite does the intent name the file it may replace.
/// </remarks>
[Intent("export_measurement_image", "Export a measurement image", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Writes one height map or stored image of a measurement to a file. The file extension chooses the format: .x3p (ISO 25178-72) or .csv for a height map, .png for an image. list_measurement_images lists a measurement's sources and the formats each can be written as. The CSV is a plain grid, one line per row, top row first, non-finite heights as NaN. Needs an absolute path into an existing folder; an existing file is replaced only with overwrite: true.")]
public sealed record ExportMeasurementImage(
	[property: Description("The bundle (table) id.")] string BundleId,
	[property: Description("The measurement id.")] string MeasurementId,
	[property: Description("Absolute path of the file to write, e.g. C:\\Exports\\panel-7.x3p; its extension (.x3p, .csv or .png) chooses the format.")] string Path,
	[property: Description("The height map metric id or image source id from list_measurement_images; omitted, the only source that can be written in the format.")] string Source = null,
	[property: Description("Which image of a source holding several (0-based); omitted, the first.")] int? ImageIndex = default,
	[property: Description("Replace an existing file; without it an existing file is refused.")] bool Overwrite = false)
	: IIntent, IOverwritingIntent
{
	/// <summary>
	/// Without Overwrite no target is named, so an existing file at Path is refused rather than
	/// replaced.
	/// </summary>
	string IOverwritingIntent.OverwriteTarget => Overwrite ? Path : null;
}
