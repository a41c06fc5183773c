using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.SolneLia.Business.Colour;

namespace Zalralix.Services;

/// <summary>
/// The conditions a colour value rests on, with the range and geometry where they are known,
/// and where the conditions came from.
/// </summary>
public sealed partial record ColourBasis(string Conditions, string? Range, string? Geometry, ColourBasisSource Source)
{
	public const string HyperspectralConditions = "HSI_COLOUR_CONDITIONS";
	public const string CxfIlluminant = "CXF_ILLUMINANT";
	public const string CxfGeometry = "CXF_GEOMETRY";
	public const string InstrumentIlluminant = "KM_ILLUMINANT";
	public const string InstrumentObserver = "KM_OBSERVER";
	public const string InstrumentGeometry = "GEOMETRY";

	/// <summary>The conditions, range and geometry that are known, joined by commas.</summary>
	public string Details => string.Join(", ", new[] { Conditions, Range, Geometry }.Where(part => !string.IsNullOrWhiteSpace(part)));

	/// <summary>The conditions of a measurement, read from what it carries.</summary>
	public static ColourBasis? Of(CompactMeasurement? measurement)
		=> measurement is not null ? Of(metricId => measurement.Data.FirstOrDefault(data => data.MetricId == metricId)?.Value,
			measurement.Data.Any(data => data.MetricId.StartsWith("SPECTRAL_", System.StringComparison.Ordinal))) : null;

	/// <summary>The conditions of a measurement, read through what the client knows of it.</summary>
	public static ColourBasis? Of(System.Func<string, object?> value, bool hasSpectrum)
	{
		// The hyperspectral conditions come first: when a measurement carries them they win over
		// the file and instrument values.
		var spectral = Text(value, HyperspectralConditions);
		if (spectral != null)
		{
			// Only the first comma splits, so "D65/10°, 400-700 nm" gives conditions "D65/10°" and
			// range "400-700 nm"; a value without a comma has no range.
			var parts = spectral.Split(',', 2, System.StringSplitOptions.TrimEntries);
			return new ColourBasis(parts[0], parts.Length > 1 ? parts[1] : null, null, ColourBasisSource.ComputedFromSpectrum);
		}

		// A file's illuminant counts as computed when the measurement holds a spectrum, and as
		// read from the file otherwise.
		var illuminant = Text(value, CxfIlluminant);
		if (illuminant != null)
			return new ColourBasis(illuminant, null, Text(value, CxfGeometry), hasSpectrum ? ColourBasisSource.ComputedFromSpectrum : ColourBasisSource.ReadFromFile);

		// With none of the three illuminant metrics present, the measurement has no basis.
		var instrument = Text(value, InstrumentIlluminant);
		return instrument != null ? new ColourBasis(Combine(instrument, Text(value, InstrumentObserver)), null, Text(value, InstrumentGeometry), ColourBasisSource.ReportedByInstrument) : null;
	}

	/// <summary>
	/// Matches conditions written "(10°/D65)" in a metric identifier; only 2° and 10° observers are
	/// recognised.
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"\((?<observer>2|10)°/(?<illuminant>[A-Z][A-Z0-9-]*)\)")]
	private static partial System.Text.RegularExpressions.Regex ObserverIlluminant();
	/// <summary>
	/// Matches the other order, "D65/2°"; the word boundary stops the illuminant from starting
	/// inside a longer word.
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"(?<illuminant>\b[A-Z][A-Z0-9-]*)/(?<observer>2|10)°")]
	private static partial System.Text.RegularExpressions.Regex IlluminantObserver();
	[System.Text.RegularExpressions.GeneratedRegex(@"\d+")]
	private static partial System.Text.RegularExpressions.Regex Degrees();

	/// <summary>The conditions a metric reports, read from its identifier; none for the hyperspectral metrics, whose conditions depend on the measurement.</summary>
	public static ColourBasis? OfMetric(string metricId)
	{
		// Both forms give the same text, so "(2°/D50)" and "D50/2°" each yield "D50/2°".
		var match = ObserverIlluminant().Match(metricId);
		if (match.Success)
			return new ColourBasis(match.Groups["illuminant"].Value + "/" + match.Groups["observer"].Value + "°", null, null, ColourBasisSource.ReportedByInstrument);

		match = IlluminantObserver().Match(metricId);
		return match.Success ? new ColourBasis(match.Groups["illuminant"].Value + "/" + match.Groups["observer"].Value + "°", null, null, ColourBasisSource.ReportedByInstrument) : null;
	}

	/// <summary>Whether a metric's figures rest on colour conditions: the Lab metrics and those that name their conditions.</summary>
	public static bool DependsOnConditions(string metricId)
		=> metricId.StartsWith("LAB_", StringComparison.Ordinal) || OfMetric(metricId) is not null;

	/// <summary>The conditions the metric's values rest on, and whether they vary between the measurements given.</summary>
	public static (ColourBasis? Basis, bool Varies) Shared(string metricId, IEnumerable<CompactMeasurement> measurements)
	{
		// A metric that names its conditions has them for every measurement, so they never vary.
		if (OfMetric(metricId) is { } named)
			return (named, false);

		ColourBasis? basis = null;
		foreach (var measurement in measurements)
		{
			// Measurements without this metric, or without a known basis, are passed over and
			// neither set nor contradict the shared basis.
			if (measurement.Data.All(data => data.MetricId != metricId))
				continue;

			var own = Of(measurement);
			if (own is null)
				continue;
			// Conditions are compared as text ignoring case, and only the conditions count; range
			// and geometry may differ. The first difference ends the scan.
			if (basis is null)
				basis = own;
			else if (!string.Equals(basis.Conditions, own.Conditions, System.StringComparison.OrdinalIgnoreCase))
				return (null, true);
		}
		// Null when no measurement gave a basis.
		return (basis, false);
	}

	/// <summary>A colour name with the conditions it is quoted in, unless the name already holds them.</summary>
	public static string Label(string name, ColourBasis? basis)
		=> basis is not null && !name.Contains(basis.Conditions, System.StringComparison.OrdinalIgnoreCase) ? name + " (" + basis.Conditions + ")" : name;

	/// <summary>Whether two things' colours rest on the same conditions; an unknown basis is comparable with any.</summary>
	public static bool Comparable(ColourBasis? first, ColourBasis? second)
		=> first is null || second is null || SameConditions(first.Conditions, second.Conditions);

	/// <summary>Whether two conditions describe the same illuminant, observer and geometry.</summary>
	private static bool SameConditions(string first, string second)
		=> ColourConditions.TryParse(first, out var a) && ColourConditions.TryParse(second, out var b)
			? string.Equals(a.Key, b.Key, System.StringComparison.OrdinalIgnoreCase)
			: string.Equals(first, second, System.StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// An observer with digits is reduced to its first number: "D65" with "10 degree" becomes
	/// "D65/10°"; one without digits is appended as written.
	/// </summary>
	private static string Combine(string illuminant, string? observer)
	{
		if (string.IsNullOrWhiteSpace(observer))
			return illuminant;
		var degrees = Degrees().Match(observer);
		return degrees.Success ? illuminant + "/" + degrees.Value + "°" : illuminant + "/" + observer;
	}

	/// <summary>
	/// Blank values are treated as absent; any other value is trimmed.
	/// </summary>
	private static string? Text(System.Func<string, object?> value, string metricId)
		=> value(metricId)?.ToString() is { Length: > 0 } text ? text.Trim() : null;
}
