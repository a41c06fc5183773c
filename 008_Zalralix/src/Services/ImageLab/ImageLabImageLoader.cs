using Zalralix.ImageLab;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Zalralix.Services.ImageLab;

/// <summary>
/// Converts measurement data into ImageLab <see cref="LayerStack"/> inputs.
/// Heightmaps follow the same 3DView convention as the Image Analysis pages:
/// the metric is decoded and normalised for display.
/// </summary>
public sealed class ImageLabImageLoader(Func<string, Task<byte[]>> loadFile)
{
	/// <summary>
	/// Files are fetched through the measurement service, keyed by file id.
	/// </summary>
	public ImageLabImageLoader(IMeasurementService measurementService)
		: this(measurementService.LoadFile)
	{
	}

	/// <summary>
	/// Loads an image file from disk, preserving its alpha channel.
	/// </summary>
	public async Task<LayerStack> LoadFile(string path, CancellationToken cancellationToken = default)
	{
		await using FileStream stream = File.OpenRead(path);
		using Image<Rgba32> image = await Image.LoadAsync<Rgba32>(stream, cancellationToken);
		return FromImageSharp(image, Path.GetFileName(path));
	}

	/// <summary>
	/// Converts already-loaded image bytes, such as an uploaded AI document page,
	/// into a LayerStack without writing a temp file.
	/// </summary>
	public static LayerStack LoadBytes(byte[] data, string label)
	{
		using Image<Rgba32> image = Image.Load<Rgba32>(data);
		return FromImageSharp(image, label);
	}

	/// <summary>
	/// Lists the heightmap metrics and stored image sources available on the
	/// measurement. Heightmaps are listed first, like the Image Analysis tab
	/// order, then any stored plain images.
	/// </summary>
	public static List<ImageLabSource> DescribeSources(
		CompactMeasurement measurement,
		MeasurementBundle bundle)
	{
		List<ImageLabSource> sources = [];
		foreach (HeightmapMetricDescriptor descriptor in
			HeightmapMetricConvention.DescribeBundle(bundle)
				.Where(descriptor =>
					GlossCompactMeasurementParser.HasPlot3DSource(measurement, descriptor.MetricId)))
		{
			sources.Add(new ImageLabSource(descriptor.MetricId, descriptor.TabLabel, true));
		}

		foreach (ImageTab tab in ImageTabBuilder.Build(measurement))
		{
			foreach (FileCollection collection in tab.FileCollections)
			{
				string? sourceId = collection.SourceId;
				// A stored source whose id matches a heightmap metric, or an earlier collection,
				// is skipped so that each id appears only once. Collections without a SourceId are
				// ignored.
				if (sourceId is not null &&
					sources.All(source => source.Id != sourceId))
				{
					sources.Add(new ImageLabSource(sourceId, AiImageSources.Label(sourceId), false));
				}
			}
		}

		return sources;
	}

	/// <summary>
	/// Loads a layer stack from one of the measurement's image sources.
	/// </summary>
	public async Task<LayerStack?> LoadFromMeasurement(
		CompactMeasurement measurement,
		ImageLabSource source,
		CancellationToken cancellationToken = default,
		MeasurementBundle? bundle = null)
	{
		if (source.IsHeightmap)
		{
			return await LoadHeightmap(measurement, source, cancellationToken);
		}

		return await LoadStoredImage(measurement, source, cancellationToken);
	}

	private async Task<LayerStack?> LoadHeightmap(
		CompactMeasurement measurement,
		ImageLabSource source,
		CancellationToken cancellationToken)
	{
		(bool found, GlossPlot3DData? plot) = await GlossCompactMeasurementParser.TryResolvePlot3D(
			measurement,
			source.Id,
			loadFile,
			cancellationToken);
		// A missing plot or a plot that cannot be normalised gives null rather than throwing, as
		// it does for stored images without an image file.
		if (!found || plot is null)
		{
			return null;
		}

		float[]? displayFloats = GlossImagePipeline.BuildNormalizedDisplayFloats(plot);
		if (displayFloats is null)
		{
			return null;
		}

		byte[] visual = HeightmapPalettes.ToRgb24(
			displayFloats,
			HeightmapPalette.GreyScale);
		// The height values are flipped on the Y axis so that the raw data rows line up with the
		// display image built from the same plot.
		float[] dataFloats = GlossImagePipeline.InverseDataYAxis(
			plot.HeightData,
			plot.Rows);
		ImageLayer data = ImageLayer.FromValues(source.Label, plot.Columns, plot.Rows, dataFloats, source.Label);

		return new LayerStack
		{
			Width = plot.Columns,
			Height = plot.Rows,
			Layers = [
				ImageLayer.FromImage("Image", plot.Columns, plot.Rows, visual),
				data
			],
			ActiveLayerName = "Image",
			MillimetersPerPixelX = plot.PixelSizeX,
			MillimetersPerPixelY = plot.PixelSizeY,
			SourceLabel = source.Label
		};
	}

	private async Task<LayerStack?> LoadStoredImage(
		CompactMeasurement measurement,
		ImageLabSource source,
		CancellationToken cancellationToken)
	{
		FileReference? file = measurement.Files
			.Where(collection => collection.SourceId == source.Id)
			.SelectMany(collection => collection.Files)
			.FirstOrDefault(file => file.MimeType?.StartsWith("image/") == true);
		if (file is null)
		{
			return null;
		}

		byte[] data = await loadFile(file.Id);
		using Image<Rgba32> image = Image.Load<Rgba32>(data);
		// Cancellation is checked only after the download and decode, because neither loadFile nor
		// Image.Load takes the token.
		cancellationToken.ThrowIfCancellationRequested();
		return FromImageSharp(image, source.Label);
	}

	private static LayerStack FromImageSharp(Image<Rgba32> image, string label)
	{
		// Pixel count is computed in int, so an image with more than about 536 million pixels
		// overflows the RGBA buffer size; for example, 1000 x 800 gives 800000 pixels and 3200000
		// RGBA bytes.
		int count = (int)image.Width * image.Height;
		byte[] rgba = new byte[count * 4];
		image.CopyPixelDataTo(rgba);

		// Separate RGB from the alpha channel.
		byte[] rgb = new byte[count * 3];
		byte[] alpha = new byte[count];
		bool opaque = true;
		for (int idx = 0; idx < count; idx++)
		{
			rgb[idx * 3] = rgba[idx * 4];
			rgb[idx * 3 + 1] = rgba[idx * 4 + 1];
			rgb[idx * 3 + 2] = rgba[idx * 4 + 2];
			byte value = rgba[idx * 4 + 3];
			alpha[idx] = value;
			// The image is treated as opaque only if every pixel's alpha is 255. One translucent
			// pixel keeps the whole alpha layer.
			opaque &= value == 255;
		}

		// Fully opaque images pass a null alpha, so no alpha layer is created for them.
		return LayerStack.FromImage((int)image.Width, (int)image.Height, rgb, opaque ? null : alpha, label);
	}

	/// <summary>
	/// Adds further sources of the measurement to the stack as layers, named as asked or after their source. A
	/// source the measurement lacks, one that cannot be read, or one of another size is left out with a message.
	/// </summary>
	public async Task<(LayerStack Stack, IReadOnlyList<UserMessage> Messages, IReadOnlyList<string> Added)> AddSources(
		LayerStack stack,
		CompactMeasurement measurement,
		MeasurementBundle? bundle,
		ImageLabSource chosen,
		IReadOnlyList<LayerSource> layers,
		CancellationToken cancellationToken = default)
	{
		var available = DescribeSources(measurement, bundle ?? new MeasurementBundle { Name = "" });
		var messages = new List<UserMessage>();
		var added = new List<string>();
		var result = stack;
		foreach (var layer in layers)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var source = available.FirstOrDefault(candidate => string.Equals(candidate.Id, layer.Source, StringComparison.OrdinalIgnoreCase))
				?? available.FirstOrDefault(candidate => string.Equals(candidate.Label, layer.Source, StringComparison.OrdinalIgnoreCase));
			if (source is null)
			{
				messages.Add(new UserMessage("The measurement has no source \"{0}\" to add as a layer.", layer.Source));
				continue;
			}
			var loaded = await LoadFromMeasurement(measurement, source, cancellationToken, bundle);
			var picture = loaded?.Layers.LastOrDefault(candidate => candidate.HasPixels);
			if (picture is null)
			{
				messages.Add(new UserMessage("The source \"{0}\" could not be read.", source.Label));
				continue;
			}
			if (picture.Width != result.Width || picture.Height != result.Height)
			{
				messages.Add(new UserMessage("The source \"{0}\" is {1}×{2} pixels, not {3}×{4} like the image, so it was not added.",
					source.Label, picture.Width, picture.Height, result.Width, result.Height));
				continue;
			}
			var name = string.IsNullOrWhiteSpace(layer.Name) ? source.Label : layer.Name.Trim();
			if (result.Find(name) is not null)
			{
				name = $"{name} ({source.Id})";
			}
			result = result with { Layers = [.. result.Layers, picture with { Name = name }] };
			added.Add(name);
		}
		return (result, messages, added);
	}
}
