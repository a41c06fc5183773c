/*
 * Collects Lab colour-difference formulas: ΔE*76 (delegated to CieLab), per-component deltas,
 * CIEDE2000 and CMC(l:c). Each takes a reference and a sample. Hue angles stay in degrees and are
 * converted by Radians only at the trigonometric calls. HueDifference makes the hue difference
 * zero whenever either chroma is zero.
 */
namespace Jalsavo.SolneLia.Business.Colour;

public sealed record LabDifference(double DL, double DA, double DB, double DC, double DH);

public static class ColourDifference
{
	public static double DeltaE76(CieLab reference, CieLab sample) =>
		CieLab.DeltaE76(reference, sample);

	/// <summary>
	/// Every delta is sample minus reference. ΔH is a chord, 2√(C1·C2)·sin(Δh/2): for Δh = 20° with
	/// chromas 30 and 40, that is 69.28 × 0.1736 ≈ 12.03.
	/// </summary>
	public static LabDifference Components(CieLab reference, CieLab sample)
	{
		var deltaC = sample.Chroma - reference.Chroma;
		var deltaHue = Radians(HueDifference(reference.HueAngle, sample.HueAngle, reference.Chroma * sample.Chroma));
		var deltaH = 2.0 * Math.Sqrt(reference.Chroma * sample.Chroma) * Math.Sin(deltaHue / 2.0);
		return new LabDifference(sample.L - reference.L, sample.A - reference.A, sample.B - reference.B, deltaC, deltaH);
	}

	public static double DeltaE2000(CieLab reference, CieLab sample, double kL = 1.0, double kC = 1.0, double kH = 1.0)
	{
		var (l1, a1, b1) = (reference.L, reference.A, reference.B);
		var (l2, a2, b2) = (sample.L, sample.A, sample.B);
		var c1 = Math.Sqrt(a1 * a1 + b1 * b1);
		var c2 = Math.Sqrt(a2 * a2 + b2 * b2);
		var meanC7 = Math.Pow((c1 + c2) / 2.0, 7.0);
		// g stretches a* for near-neutral colours. At a mean chroma of exactly 25 the ratio is
		// 0.5, so g = 0.5·(1 - 0.707) ≈ 0.146.
		var g = 0.5 * (1.0 - Math.Sqrt(meanC7 / (meanC7 + Math.Pow(25.0, 7.0))));
		var a1Prime = (1.0 + g) * a1;
		var a2Prime = (1.0 + g) * a2;
		var c1Prime = Math.Sqrt(a1Prime * a1Prime + b1 * b1);
		var c2Prime = Math.Sqrt(a2Prime * a2Prime + b2 * b2);
		var h1Prime = Hue(a1Prime, b1);
		var h2Prime = Hue(a2Prime, b2);

		var deltaL = l2 - l1;
		var deltaC = c2Prime - c1Prime;
		var deltaH = HueDifference(h1Prime, h2Prime, c1Prime * c2Prime);
		var deltaHr = 2.0 * Math.Sqrt(c1Prime * c2Prime) * Math.Sin(Radians(deltaH) / 2.0);
		var meanL = (l1 + l2) / 2.0;
		var meanC = (c1Prime + c2Prime) / 2.0;
		double meanH;
		// If either colour is achromatic its hue is meaningless, so the sum is used instead of an
		// average.
		if (c1Prime * c2Prime == 0.0)
		{
			meanH = h1Prime + h2Prime;
		}
		else if (Math.Abs(h1Prime - h2Prime) <= 180.0)
		{
			meanH = (h1Prime + h2Prime) / 2.0;
		}
		else
		{
			// Averages across the 0/360 wrap. For h1 = 340 and h2 = 10 the sum 350 is below 360,
			// so the mean is 355 rather than 175.
			meanH = h1Prime + h2Prime < 360.0 ? (h1Prime + h2Prime + 360.0) / 2.0 : (h1Prime + h2Prime - 360.0) / 2.0;
		}

		var t = 1.0 - 0.17 * Math.Cos(Radians(meanH - 30.0)) + 0.24 * Math.Cos(Radians(2.0 * meanH))
			+ 0.32 * Math.Cos(Radians(3.0 * meanH + 6.0)) - 0.20 * Math.Cos(Radians(4.0 * meanH - 63.0));
		// This term peaks at 30° when the mean hue is 275 and fades away from that hue. Together
		// with rc it forms the rotation term rt.
		var deltaTheta = 30.0 * Math.Exp(-Math.Pow((meanH - 275.0) / 25.0, 2.0));
		var meanC7New = Math.Pow(meanC, 7.0);
		var rc = 2.0 * Math.Sqrt(meanC7New / (meanC7New + Math.Pow(25.0, 7.0)));
		var meanLMinus50Squared = Math.Pow(meanL - 50.0, 2.0);
		var sl = 1.0 + 0.015 * meanLMinus50Squared / Math.Sqrt(20.0 + meanLMinus50Squared);
		var sc = 1.0 + 0.045 * meanC;
		var sh = 1.0 + 0.015 * meanC * t;
		var rt = -Math.Sin(Radians(2.0 * deltaTheta)) * rc;
		var termL = deltaL / (kL * sl);
		var termC = deltaC / (kC * sc);
		var termH = deltaHr / (kH * sh);
		// The rt cross term couples the chroma and hue terms. It is the only part that is not a
		// plain sum of squares.
		return Math.Sqrt(termL * termL + termC * termC + termH * termH + rt * termC * termH);
	}

	/// <summary>
	/// The defaults give the 2:1 weighting. The S weights come from the reference alone, so
	/// swapping the arguments can change the result.
	/// </summary>
	public static double DeltaECmc(CieLab reference, CieLab sample, double l = 2.0, double c = 1.0)
	{
		var c1 = reference.Chroma;
		var h1 = reference.HueAngle;
		var deltaL = reference.L - sample.L;
		var deltaC = c1 - sample.Chroma;
		var deltaA = reference.A - sample.A;
		var deltaB = reference.B - sample.B;
		// The clamp stops rounding from making the squared hue difference slightly negative.
		var deltaHrSquared = Math.Max(0.0, deltaA * deltaA + deltaB * deltaB - deltaC * deltaC);
		// Below L = 16 the lightness weight is fixed at 0.511 instead of following the rational
		// curve.
		var sl = reference.L < 16.0 ? 0.511 : 0.040975 * reference.L / (1.0 + 0.01765 * reference.L);
		var sc = 0.0638 * c1 / (1.0 + 0.0131 * c1) + 0.638;
		var c14 = Math.Pow(c1, 4.0);
		var f = Math.Sqrt(c14 / (c14 + 1900.0));
		// The hue weighting uses a different cosine curve inside the 164–345° band.
		var t = h1 is >= 164.0 and <= 345.0
			? 0.56 + Math.Abs(0.2 * Math.Cos(Radians(h1 + 168.0)))
			: 0.36 + Math.Abs(0.4 * Math.Cos(Radians(h1 + 35.0)));
		var sh = sc * (f * t + 1.0 - f);
		return Math.Sqrt(
			Math.Pow(deltaL / (l * sl), 2.0) +
			Math.Pow(deltaC / (c * sc), 2.0) +
			deltaHrSquared / (sh * sh));
	}

	/// <summary>
	/// A neutral (0, 0) gets hue 0 rather than whatever Atan2 would return.
	/// </summary>
	private static double Hue(double a, double b) => a == 0.0 && b == 0.0 ? 0.0 : (Math.Atan2(b, a) * 180.0 / Math.PI + 360.0) % 360.0;

	/// <summary>
	/// Returns h2 - h1 wrapped into [-180, 180]. For h1 = 350 and h2 = 10, delta = -340 becomes 20.
	/// </summary>
	private static double HueDifference(double h1, double h2, double chromaProduct)
	{
		if (chromaProduct == 0.0)
		{
			return 0.0;
		}

		var delta = h2 - h1;
		if (delta > 180.0)
		{
			return delta - 360.0;
		}

		return delta < -180.0 ? delta + 360.0 : delta;
	}

	private static double Radians(double degrees) => degrees * Math.PI / 180.0;
}
