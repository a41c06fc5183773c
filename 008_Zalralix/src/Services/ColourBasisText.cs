using System.Linq;
using Microsoft.Extensions.Localization;

namespace Zalralix.Services;

/// <summary>The wording of a colour basis.</summary>
public static class ColourBasisText
{
	/// <summary>The basis with its source, translated: "D65/2°, computed from the spectrum".</summary>
	public static string Describe(ColourBasis basis, IStringLocalizer localizer)
	{
		// A source outside the three known ones is left out, and only the details are shown.
		var source = basis.Source switch
		{
			ColourBasisSource.ComputedFromSpectrum => localizer["computed from the spectrum"].Value,
			ColourBasisSource.ReadFromFile => localizer["taken from the file"].Value,
			ColourBasisSource.ReportedByInstrument => localizer["reported by the instrument"].Value,
			_ => null
		};
		return source is not null ? basis.Details + ", " + source : basis.Details;
	}

	/// <summary>The instrument's statement of the conditions, capitalised for a tooltip.</summary>
	public static string ReportedByInstrument(IStringLocalizer localizer)
	{
		var text = localizer["reported by the instrument"].Value;
		// Only the first character is raised, in the current culture; an empty translation is
		// returned as it is.
		return text.Length > 0 ? char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) + text[1..] : text;
	}

	/// <summary>What a colour reports of its provenance and its conditions, for a tooltip.</summary>
	public static string? Tooltip(ColourBasis? basis, bool measured, IStringLocalizer localizer)
	{
		// A measured colour always reports the instrument, whatever its basis says; otherwise only
		// a basis computed from the spectrum names Zalralix as its source.
		var provenance = measured ? ReportedByInstrument(localizer) : basis?.Source is ColourBasisSource.ComputedFromSpectrum ? localizer["Computed by Zalralix from the spectrum"].Value : null;
		if (provenance is null)
			return basis is null ? null : Describe(basis, localizer);
		// Here the details stand alone after the provenance, not followed by the source, which the
		// provenance already gives.
		return string.IsNullOrWhiteSpace(basis?.Details) ? provenance : provenance + " · " + basis.Details;
	}

	/// <summary>Where a figure comes from and the conditions it rests on, for its tooltip.</summary>
	public static string? Origin(object? source, string columnName, ColourBasis? rowBasis, IStringLocalizer localizer)
	{
		// Geometry comes only from the row's basis for measured figures; computed figures show
		// none.
		var (provenance, geometry) = (source as string) switch
		{
			"measured" => (ReportedByInstrument(localizer), rowBasis?.Geometry),
			"computed" => (localizer["Computed by Zalralix from the spectrum"].Value, null),
			_ => ((string?)null, (string?)null)
		};
		if (provenance is null)
			return null;

		// Conditions come from the column's name, not from the row, so a column that names none
		// shows only the geometry.
		var conditions = ColourBasis.OfMetric(columnName)?.Conditions;
		var details = string.Join(", ", new[] { conditions, geometry }.Where(part => !string.IsNullOrWhiteSpace(part)));
		return details.Length > 0 ? provenance + " · " + details : provenance;
	}
}
