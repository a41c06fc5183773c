using System.Collections.Concurrent;

using Jalsavo.DataVault.Entities.Business.CompactMeasurement;



namespace Zalralix.Services;

/// <summary>
/// Resolves a reference measurement to the bundle that owns it, remembering each owner once found.
/// A fetch that misses the named bundle is read once more from the bundle the measurement service
/// names for the measurement, and where it is found is where it lives.
/// </summary>
public static class ReferenceMeasurements
{
	/// <summary>
	/// Keyed by measurement id, ordinal, and shared by every caller in the process; it holds the
	/// bundle a measurement was last found in.
	/// </summary>
	private static readonly ConcurrentDictionary<string, string> Owners = new(StringComparer.Ordinal);



	/// <summary>Fetches the reference named by <paramref name="measurementId"/> from whichever bundle holds it.</summary>
	public static async Task<CompactMeasurement?> Find(IMeasurementService measurements, string bundleId, string? measurementId)
	{
		CompactMeasurement? alongside;



		if (measurementId is null) return null;



		// A remembered owner is tried first; if it no longer yields the measurement, the entry is
		// dropped so a stale owner is never tried again.
		if (Owners.TryGetValue(measurementId, out string? recorded)
			&& await measurements.GetCompactMeasurement(recorded, measurementId) is { } resolved)
			return resolved;



		Owners.TryRemove(measurementId, out _);



		CompactMeasurement? adjacent = await measurements.GetCompactMeasurement(bundleId, measurementId);
		if (adjacent is not null)
		{
			// An owner is recorded only after a fetch from it succeeds.
			Owners[measurementId] = bundleId;
			return adjacent;
		}



		string? other = await measurements.GetBundleIdOfMeasurement(measurementId);

		// The named bundle is not asked twice when the service names the same one. A null owner,
		// or a miss there too, returns null and records nothing.
		if (other is null || other == bundleId || (alongside = await measurements.GetCompactMeasurement(other, measurementId)) is null)
			return null;



		Owners[measurementId] = other;

		return alongside;
	}
}
