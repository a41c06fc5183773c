using System.Collections;
using System.Runtime.CompilerServices;
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services.Intents.ImageLab;

public static class ImageLabMeasurements
{
	/// <summary>The measurement named by bundleId and measurementId, or why there is no such one.</summary>
	public static async Task<(CompactMeasurement? Measurement, MeasurementBundle? Bundle, string? Error)>
		Find(IMeasurementService measurements, string bundleId, string measurementId)
	{
		// Both ids are required; a blank one fails here, before the service is asked.
		if (string.IsNullOrWhiteSpace(bundleId) || string.IsNullOrWhiteSpace(measurementId))
			return (null, null, "Name the measurement with bundleId and measurementId.");
		var bundle = await measurements.GetMeasurementBundle(bundleId);
		// The bundle is looked up first so a missing table is reported apart from a missing
		// measurement.
		if (bundle == null) return (null, null, "There is no table '" + bundleId + "' in the open database.");
		var measurement = await measurements.GetCompactMeasurement(bundleId, measurementId);
		if (measurement == null)
			return (null, bundle, $"There is no measurement '{measurementId}' in table '{bundle.Name}'.");
		return (measurement, bundle, null);
	}

	/// <summary>The image the Image Lab works on: given a measurement reference or an image file, a
	/// token-aware producer of its layer stack and messages together with a label naming where the image
	/// comes from, or a message naming why there is none.</summary>
	/// <remarks>For a measurement, the chosen source is loaded and the sources named in
	/// <paramref name="layers"/> are added to it as layers; an image file takes no further layers.</remarks>
	public static async Task<(Func<CancellationToken, Task<(LayerStack? Stack,
			IReadOnlyList<UserMessage> Messages)>>? Producer, string DataSource, string? Error)>
		Input(IMeasurementService measurements, string bundleId, string measurementId, string source,
			string imagePath, IReadOnlyList<LayerSource>? layers = null)
	{
		// A non-blank imagePath takes precedence: the file route is taken and the measurement
		// route is never tried.
		if (!string.IsNullOrWhiteSpace(imagePath))
		{
			if (!string.IsNullOrWhiteSpace(bundleId) || !string.IsNullOrWhiteSpace(measurementId))
				return (null, "", "Give either imagePath or a measurement, not both.");
			// Only absolute paths are accepted, so the result never depends on the process's
			// working directory.
			if (!Path.IsPathFullyQualified(imagePath))
				return (null, "", "imagePath must be absolute; '" + imagePath + "' is relative.");
			if (!File.Exists(imagePath)) return (null, "", "There is no file '" + imagePath + "'.");
			if (layers is { Count: > 0 })
				return (null, "", "An image file has no further sources to add as layers; leave out layers.");
			var loader = new ImageLabImageLoader(measurements);
			// The file is read only when the producer runs with its token, not when Input returns;
			// a file removed in between fails then.
			return (async (token) => (await loader.LoadFile(imagePath, token),
					(IReadOnlyList<UserMessage>)Array.Empty<UserMessage>()),
				Path.GetFileName(imagePath), null);
		}
		// Reached with neither a path nor any id; one id alone falls through so Find names what is
		// missing.
		if (string.IsNullOrWhiteSpace(bundleId) && string.IsNullOrWhiteSpace(measurementId))
			return (null, "", "Name the image: a measurement (bundleId and measurementId, optionally source) " +
				"or an image file (imagePath).");
		var (measurement, bundle, error) = await Find(measurements, bundleId, measurementId);
		if (measurement == null) return (null, "", error);
		var (chosen, chooseError) = Choose(ImageLabImageLoader.DescribeSources(measurement, bundle), source,
			"measurement '" + measurementId + "'");
		if (chosen == null) return (null, "", chooseError);
		var measurementLoader = new ImageLabImageLoader(measurements);
		// Loading is deferred to the producer as well, and a null layers list becomes empty so
		// AddSources always gets a list.
		return ((token) => AddSources(measurementLoader, measurement, bundle, chosen, layers ?? [], token),
			chosen.Label + " of " + (measurement.Name ?? measurementId), null);
	}

	/// <summary>Loads the chosen source and adds the named sources as layers.</summary>
	private static async Task<(LayerStack? Stack, IReadOnlyList<UserMessage> Messages)> AddSources(
		ImageLabImageLoader loader, CompactMeasurement measurement, MeasurementBundle? bundle,
		ImageLabSource chosen, IReadOnlyList<LayerSource> layers, CancellationToken token)
	{
		var stack = await loader.LoadFromMeasurement(measurement, chosen, token, bundle: bundle);
		// With no base image, no layers are tried and no messages are given.
		if (stack == null) return (null, Array.Empty<UserMessage>());
		var (withLayers, messages, _) = await loader.AddSources(stack, measurement, bundle, chosen, layers,
			token);
		return (withLayers, messages);
	}

	/// <summary>The one of the owner's sources a call may use, or why none.</summary>
	public static (ImageLabSource? Source, string? Error) Choose(IReadOnlyList<ImageLabSource> sources,
		string? source, string owner)
	{
		if (sources.Count == 0)
			return (null, owner + " has no image or height map the Image Lab can analyse.");
		var available = string.Join("; ", sources.Select(
			(candidate) => candidate.Id + " (" + candidate.Label + ")"));
		if (!string.IsNullOrWhiteSpace(source))
		{
			// An id match wins over a label match, both ignoring case and surrounding spaces, so a
			// label equal to another source's id never hides that source.
			var chosen = sources.FirstOrDefault((candidate)
				=> string.Equals(candidate.Id, source.Trim(), StringComparison.OrdinalIgnoreCase))
				?? sources.FirstOrDefault((candidate)
					=> string.Equals(candidate.Label, source.Trim(), StringComparison.OrdinalIgnoreCase));
			return chosen != null ? (chosen, null) : (null,
				$"{owner} has no source '{source}'. Its sources: {available}.");
		}
		// Without a named source, several sources resolve to the first that is not a height map;
		// only an all-height-map list needs the caller to choose.
		if (sources.Count != 1)
		{
			var measured = sources.FirstOrDefault((candidate) => !candidate.IsHeightmap);
			return measured != null ? (measured, null) : (null,
				$"Pass source: {owner} has several. Its sources: {available}.");
		}
		return (sources[0], null);
	}
}
