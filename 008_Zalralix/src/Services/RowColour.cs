using System.Globalization;

using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.SolneLia.Business.Colour;



namespace Zalralix.Services;

/// <summary>
/// One row's CieLab, read from the metrics a measurement carries, else folded from its spectrum,
/// else taken from the CieLab the instrument reported.
/// </summary>
public static class RowColour
{
	/// <summary>
	/// The colour a measurement carries: its own recorded CieLab where it has one, else the spectrum
	/// folded to the observer at the given conditions, else the CieLab the instrument reported, at
	/// the basis the instrument reported.
	/// </summary>
	public static RowLab? Of(CompactMeasurement measurement, ColourConditions conditions)
	{
		object? Metric(string id) => measurement.Data.FirstOrDefault(data => data.MetricId == id)?.Value;



		ColourBasis basis = new(
			conditions.Label,
			null,
			ColourBasis.Of(measurement)?.Geometry,
			ColourBasisSource.ReportedByInstrument);



		// The key comes from the parsed label when it parses, else from the given conditions, so
		// recorded metrics look like Col_<key>_L.
		string prefix = "Col_" + (ColourConditions.TryParse(conditions.Label, out ColourConditions at) ? at : conditions).Key + "_";



		// Recorded values count only when the source metric is "measured" and all three components
		// are numbers; otherwise the next source is tried.
		if (Metric(prefix + "Src") is "measured"
			&& Number(Metric(prefix + "L")) is { } l
			&& Number(Metric(prefix + "A")) is { } a
			&& Number(Metric(prefix + "B")) is { } b)
			return new(new(l, a, b), basis, true);



		IReadOnlyList<GraphCoord> spectrum = SpectrumData.Read(measurement);

		IReadOnlyList<LabColumns> columns = MeasuredColour.Columns(measurement.Data.Select(data => data.MetricId).ToHashSet(StringComparer.Ordinal), conditions);



		// The recorded columns are searched before the spectrum is folded, and are told whether a
		// spectrum exists.
		if (MeasuredColour.Find(Metric, columns, conditions, spectrum is not null) is { } read)
			return new(read.Item1, basis, true);



		if (spectrum is not null && FromSpectrum(spectrum, conditions) is { } observed)
			return observed;



		// Last resort: the instrument's own values at the instrument's basis, flagged as not
		// measured. A missing component gives no colour.
		if (Number(Metric("LAB_L")) is not { } L || Number(Metric("LAB_A")) is not { } A || Number(Metric("LAB_B")) is not { } B)
			return null;



		return new(new(L, A, B), ColourBasis.Of(measurement), false);
	}

	/// <summary>
	/// The colour a spectrum folds to, in the observer's own CieLab at the conditions it is read at,
	/// and its own range label with it; none where the spectrum has too few rising samples or does
	/// not cover the visible range.
	/// </summary>
	public static RowLab? FromSpectrum(IReadOnlyList<GraphCoord> spectrum, ColourConditions conditions)
	{
		List<GraphCoord> samples = spectrum.Where(point => double.IsFinite(point.X) && double.IsFinite(point.Y)).OrderBy(point => point.X).ToList();

		double[] wavelengths = samples.Select(point => point.X).ToArray();



		// At least three samples are needed, with strictly rising wavelengths, so a repeated
		// wavelength rejects the spectrum.
		if (samples.Count <= 2 || !wavelengths.Zip(wavelengths.Skip(1)).All(pair => pair.Second > pair.First))
			return null;

		if (SpectralColorimetry.For(wavelengths, conditions, SpectralExtrapolation.None) is not { CoversVisible: true } colorimetry)
			return null;



		// Samples are scaled by 1/100, so a reading of 50 is passed as 0.5.
		CieLab lab = colorimetry.Lab(samples.Select(point => point.Y / 100.0).ToArray());

		return new(new(lab.L, lab.A, lab.B), new(conditions.Label, colorimetry.RangeLabel, null, ColourBasisSource.ComputedFromSpectrum), false);
	}

	/// <summary>The sRGB of a CieLab colour, D65 whitened.</summary>
	public static (byte Red, byte Green, byte Blue) Srgb(CieLab lab)
	{
		const double white = 6.0 / 29.0;

		const double xn = 95.047, yn = 100.0, zn = 108.883;



		// Inverse of the CieLab f function, with a cube above 6/29 and the linear segment below
		// it.
		double Inverse(double t) => t > white ? t * t * t : 3 * white * white * (t - 4.0 / 29.0);

		// sRGB transfer curve, rounded and clamped, so out-of-gamut colours saturate at 0 or 255.
		byte Channel(double linear) => (byte)Math.Clamp((int)Math.Round((linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1.0 / 2.4) - 0.055) * 255), 0, 255);



		// For L=100, a=b=0, fx is 1, so XYZ is the white point and every channel works out to
		// about 1.0, giving 255.
		double fx = (lab.L + 16) / 116, x = xn * Inverse(fx + lab.A / 500), y = yn * Inverse(fx), z = zn * Inverse(fx - lab.B / 200);



		return (
			Channel((3.2406 * x - 1.5372 * y - 0.4986 * z) / yn),
			Channel((-0.9689 * x + 1.8758 * y + 0.0415 * z) / yn),
			Channel((0.0557 * x - 0.2040 * y + 1.0570 * z) / yn));
	}



	/// <summary>
	/// Strings give null rather than being parsed, and other convertible values are read with the
	/// invariant culture.
	/// </summary>
	private static double? Number(object? value)

		=> value is null or string || value is not IConvertible convertible ? null : convertible.ToDouble(CultureInfo.InvariantCulture);
}

/// <summary>One row's colour, and the basis it was computed on.</summary>
public sealed record RowLab(CieLab Lab, ColourBasis? Basis, bool Measured);
