/*
 * Exports one height map or stored image of a measurement to an x3p, csv or png file. `CheckAsync`
 * first runs `TargetProblem`, which checks only the path and overwrite without touching the
 * database, then `Resolve`, which finds the table, the measurement and a source able to take the
 * format. `RunAsync` resolves again, throws any problem as an `InvalidOperationException`, builds
 * the content with `MeasurementImageExport` and writes it. Both paths read the format from the
 * file extension through `Format`, so check and run agree on it.
 */
namespace Zalralix.Services.Intents.Export;

/// <summary>Writes one image of a measurement (its height map or a stored image) to a file: X3P or CSV for a height map, PNG for an image, as far as the source can be written in that format.</summary>
public sealed class ExportMeasurementImageHandler : IntentHandler<ExportMeasurementImage>
{
	#region Fields

	private IMeasurementService _measurements;
	private ITopographyExportService? _topography;
	/// <summary>
	/// `_export` is built once from the same services. Both the source list in `Resolve` and the
	/// bytes in `RunAsync` come from it.
	/// </summary>
	private readonly MeasurementImageExport _export;

	#endregion

	#region Constructor

	public ExportMeasurementImageHandler(
		IMeasurementService measurements,
		ITopographyExportService? topography = null)
	{
		_measurements = measurements;
		_topography = topography;
		_export = new MeasurementImageExport(_measurements, _topography);
	}

	#endregion

	#region Methods

	protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
		ExportMeasurementImage intent,
		IntentContext context)
	{
		// A path problem is returned on its own, before any measurement is read.
		var promised = TargetProblem(intent);

		if (promised != null)
		{
			return new[] { promised };
		}

		// The check needs only the source; the measurement is discarded.
		var (_, source, problem) = await Resolve(intent).ConfigureAwait(false);

		return source != null
			? new[] { Prerequisite.Met("source") }
			: new[] { Prerequisite.Unmet("source", problem!) };
	}

	protected override async Task RunAsync(ExportMeasurementImage intent, IntentContext context)
	{
		// `RunAsync` resolves the intent itself rather than trusting the check's result.
		var (measurementDetail, source, problem) = await Resolve(intent).ConfigureAwait(false);

		if (source == null)
		{
			throw new InvalidOperationException(problem!);
		}

		// `Format` is null only for an extension other than x3p, csv or png, which `TargetProblem`
		// rejects during the check.
		var format = Format(intent.Path)!;

		context.Step($"write {source.Id} of {intent.MeasurementId} as {format}");

		var image = await _export
			.Build(
				measurementDetail!,
				source,
				format,
				intent.ImageIndex ?? 0,
				context.CancellationToken)
			.ConfigureAwait(false);

		await MeasurementImageExport.Write(intent.Path, image.Content, intent.Overwrite, context.CancellationToken).ConfigureAwait(false);

		context.Output["path"] = intent.Path;
		context.Output["format"] = format;
		context.Output["source"] = source.Id;
		context.Output["bytes"] = image.Content.Length;
		context.Output["columns"] = image.Columns;
		context.Output["rows"] = image.Rows;

		// Pixel sizes and unit are reported only for height maps; a png of a stored image has only
		// columns and rows.
		if (source.IsHeightmap)
		{
			context.Output["pixelSizeXMm"] = image.PixelSizeXMm;
			context.Output["pixelSizeYMm"] = image.PixelSizeYMm;
			context.Output["unit"] = source.Unit;
		}
	}

	/// <summary>The format the file name says, in the names both the check and <see cref="RunAsync"/> answer in.</summary>
	private static string? Format(string path)
	{
		// "C:\Exports\Panel.X3P" gives ".X3P", then "x3p". "a.tar.png" gives "png". A name without
		// an extension gives "", which yields null.
		return System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant() switch
		{
			"x3p" => "x3p",
			"csv" => "csv",
			"png" => "png",
			_ => null,
		};
	}

	/// <summary>Everything about path and overwrite that is decided before a single measurement is read: none of it needs the open database.</summary>
	private static Prerequisite? TargetProblem(ExportMeasurementImage intent)
	{
		// "C:\Exports\a.png" passes. "a.png" and "C:a.png" are not fully qualified and fail, as do
		// empty and blank paths.
		if (string.IsNullOrWhiteSpace(intent.Path) || !System.IO.Path.IsPathFullyQualified(intent.Path))
		{
			return Prerequisite.Unmet("path", $"Pass an absolute path, e.g. C:\\Exports\\panel-7.x3p; '{intent.Path}' is relative.");
		}

		if (Format(intent.Path) == null)
		{
			return Prerequisite.Unmet("path", $"The file name must end in .x3p or .csv (height map) or .png (image); '{System.IO.Path.GetFileName(intent.Path)}' does not.");
		}

		var folder = System.IO.Path.GetDirectoryName(intent.Path);

		// The folder must already exist.
		if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
		{
			return Prerequisite.Unmet("path", $"The folder '{folder}' does not exist; Zalralix does not create folders.");
		}

		// A path naming an existing directory is refused even if its name ends in .png.
		if (System.IO.Directory.Exists(intent.Path))
		{
			return Prerequisite.Unmet("path", $"'{intent.Path}' is a folder; pass the path of the file to write.");
		}

		// An existing file is replaced only with overwrite: true. A missing file always passes
		// here.
		return System.IO.File.Exists(intent.Path) && !intent.Overwrite
			? Prerequisite.Unmet("path", $"'{intent.Path}' exists; pass overwrite: true to replace it.")
			: null;
	}

	/// <summary>The measurement and the source the intent names, or <c>problem</c> saying why there is none, with the measurement's sources listed.</summary>
	private async Task<(CompactMeasurement? Measurement, MeasurementImageSource? Source, string? Problem)> Resolve(
		ExportMeasurementImage intent)
	{
		// The table is looked up first, so the missing-measurement message can name the table.
		var bundle = await _measurements.GetMeasurementBundle(intent.BundleId).ConfigureAwait(false);

		if (bundle == null)
		{
			return (null, null, $"There is no table '{intent.BundleId}' in the open database.");
		}

		var measurementDetail = await _measurements.GetCompactMeasurement(intent.BundleId, intent.MeasurementId).ConfigureAwait(false);

		if (measurementDetail == null)
		{
			 return (null, null, $"There is no measurement '{intent.MeasurementId}' in table '{bundle.Name}'.");
		}

		var format = Format(intent.Path);
		var available = _export.Sources(measurementDetail, bundle);
		// The listing is appended to the source problems below, so the caller sees which ids and
		// formats exist.
		var listing = available.Count == 0
			? "The measurement has no height map or stored image."
			: $"Its sources: {string.Join("; ", available.Select(source => $"{source.Id} ({source.Label}, {string.Join("/", source.Formats)})"))}.";
		
		MeasurementImageSource? source;

		if (string.IsNullOrWhiteSpace(intent.Source))
		{
			// the file name decides, among the sources a file of that format can carry
			var fits = available.Where(source => source.Formats.Contains(format!)).ToList();

			if (fits.Count != 1)
			{
				return (measurementDetail, null, fits.Count == 0
					? $"Nothing of this measurement can be written as {format}. {listing}"
					: $"Pass source: several sources can be written as {format}. {listing}");
			}

			source = fits[0];
		}
		else
		{
			// Source ids match case-insensitively.
			source = available.FirstOrDefault(source => string.Equals(source.Id, intent.Source, StringComparison.OrdinalIgnoreCase));

			if (source == null)
			{
				return (measurementDetail, null, $"The measurement has no source '{intent.Source}'. {listing}");
			}

			if (!source.Formats.Contains(format!))
			{
				// An x3p height map gets the host note when no topography service exists or it is
				// unavailable; otherwise it gets the unit note. Any other mismatch gets no note.
				var why = format == "x3p" && source.IsHeightmap && _topography?.IsAvailable != true
					? " (X3P is not written in this host)"
					: source.IsHeightmap && format == "x3p" ? $" (its heights are in '{source.Unit}', not a length)" : "";

				return (measurementDetail, null, $"{source.Label} cannot be written as {format}{why}; it can be written as {string.Join(", ", source.Formats)}.");
			}
		}

		// With ImageCount 3, indexes 0 to 2 pass and 3 or -1 fail. A null index skips the check.
		if (intent.ImageIndex is int index && (index < 0 || index >= source.ImageCount))
		{
			return (measurementDetail, null, $"{source.Label} holds {source.ImageCount} image(s); imageIndex {index} is not one of them.");
		}

		return (measurementDetail, source, null);
	}

	#endregion
}
