/*
 * Implements the CAM16 colour appearance model. The constructor derives every viewing-condition
 * constant once, from the white point, the luminances and the surround. Appearance then maps an
 * XYZ sample through the M16 matrix, the per-channel adaptation gains and the nonlinear Compress
 * response. From those it produces lightness, chroma, hue, brightness, colourfulness and
 * saturation. Cam16Appearance adds CAM16-UCS coordinates and a distance in them. The adapted
 * fields never change after construction, so one instance can serve many samples under the same
 * conditions.
 */
namespace Jalsavo.SolneLia.Business.Colour;

public sealed record Cam16ViewingConditions(
	(double X, double Y, double Z) White,
	double AdaptingLuminance = 64.0,
	double BackgroundLuminance = 20.0,
	Cam16Surround Surround = Cam16Surround.Average,
	bool Discount = false)
{
	/// <summary>
	/// Invariant formatting keeps '.' as the decimal separator, and "0.##" drops trailing zeros, so
	/// the defaults give "L_A 64 cd/m², Y_b 20, average".
	/// </summary>
	public string Label => FormattableString.Invariant(
		$"L_A {AdaptingLuminance:0.##} cd/m², Y_b {BackgroundLuminance:0.##}, {Surround.ToString().ToLowerInvariant()}{(Discount ? ", discounted" : "")}");
}

public sealed record Cam16Appearance(
	double J,
	double C,
	double H,
	double HueQuadrature,
	double Q,
	double M,
	double S)
{
	/// <summary>
	/// Lightness and colourfulness are compressed before the hue angle is applied, so distances are
	/// taken in the UCS space rather than in raw J and M.
	/// </summary>
	public double UcsJ => 1.7 * J / (1.0 + 0.007 * J);
	public double UcsM => Math.Log(1.0 + 0.0228 * M) / 0.0228;
	/// <summary>
	/// H is in degrees, so it is converted to radians to turn the polar pair (M', H) into Cartesian
	/// a' and b'.
	/// </summary>
	public double UcsA => UcsM * Math.Cos(H * Math.PI / 180.0);
	public double UcsB => UcsM * Math.Sin(H * Math.PI / 180.0);

	/// <summary>
	/// Gives the unweighted Euclidean distance in (J', a', b'), so swapping the arguments gives the
	/// same result.
	/// </summary>
	public static double UcsDifference(Cam16Appearance first, Cam16Appearance second)
	{
		var deltaJ = first.UcsJ - second.UcsJ;
		var deltaA = first.UcsA - second.UcsA;
		var deltaB = first.UcsB - second.UcsB;
		return Math.Sqrt(deltaJ * deltaJ + deltaA * deltaA + deltaB * deltaB);
	}
}

public sealed class Cam16
{
	private static readonly double[,] M16 = new double[,]
	{
		{ 0.401288, 0.650173, -0.051461 },
		{ -0.250268, 1.204414, 0.045854 },
		{ -0.002079, 0.048952, 0.953127 }
	};

	/// <summary>
	/// Index i of these three arrays describes one unique hue. Red is repeated at 20.14 + 360, so
	/// the last interval wraps past 360°.
	/// </summary>
	private static readonly double[] UniqueHues = [20.14, 90.0, 164.25, 237.53, 380.14];
	private static readonly double[] Eccentricities = [0.8, 0.7, 1.0, 1.2, 0.8];
	private static readonly double[] Quadratures = [0.0, 100.0, 200.0, 300.0, 400.0];

	private readonly double[] _dRgb;
	/// <summary>
	/// _nbb and _ncb always hold the same value. _aw is the achromatic response of the white, which
	/// scales every J.
	/// </summary>
	private readonly double _fl, _n, _z, _nbb, _ncb, _c, _nc, _aw;

	public Cam16(Cam16ViewingConditions conditions)
	{
		Conditions = conditions;
		var (surroundF, surroundC, surroundNc) = conditions.Surround switch
		{
			Cam16Surround.Dim => (0.9, 0.59, 0.9),
			Cam16Surround.Dark => (0.8, 0.525, 0.8),
			_ => (1.0, 0.69, 1.0)
		};
		_c = surroundC;
		_nc = surroundNc;

		var (x, y, z) = conditions.White;
		var adaptingLuminance = conditions.AdaptingLuminance;
		var rgbW = Multiply(x, y, z);
		// For the defaults (Average, F = 1, L_A = 64), exp(-106/92) ≈ 0.316, so D ≈ 1 - 0.0878 ≈
		// 0.912. Discounting forces D = 1.
		var discount = conditions.Discount ? 1.0 : Math.Clamp(surroundF * (1.0 - (5.0 / 18.0) * Math.Exp((-adaptingLuminance - 42.0) / 92.0)), 0.0, 1.0);
		// Each channel gain is D·Y_w/RGB_w + 1 - D. With D = 1 the white maps to Y_w on all three
		// channels.
		_dRgb = [.. rgbW.Select(value => discount * y / value + 1.0 - discount)];

		var flRatio = 1.0 / (5.0 * adaptingLuminance + 1.0);
		var flRatioFour = Math.Pow(flRatio, 4.0);
		_fl = .2 * flRatioFour * 5.0 * adaptingLuminance + 0.1 * Math.Pow(1.0 - flRatioFour, 2.0) * Math.Cbrt(5.0 * adaptingLuminance);

		_n = conditions.BackgroundLuminance / y;
		_z = 1.48 + Math.Sqrt(_n);
		_nbb = _ncb = 0.725 * Math.Pow(1.0 / _n, 0.2);
		var t = _dRgb.Zip(rgbW, (d, w) => Compress(d * w)).ToArray();
		// The white goes through the same gains and Compress as samples, so a sample equal to the
		// white gets p = _aw and J = 100.
		_aw = (2.0 * t[0] + t[1] + 0.05 * t[2] - 0.305) * _nbb;
	}

	public Cam16ViewingConditions Conditions { get; }
	public double LuminanceAdaptation => _fl;

	public Cam16Appearance Appearance(double x, double y, double z)
	{
		var rgba = Multiply(x, y, z);
		var ra = Compress(_dRgb[0] * rgba[0]);
		var ga = Compress(_dRgb[1] * rgba[1]);
		var ba = Compress(_dRgb[2] * rgba[2]);
		var a = ra - 12.0 * ga / 11.0 + ba / 11.0;
		var b = (ra + ga - 2.0 * ba) / 9.0;
		// Adding 360 before the modulo puts the negative Atan2 results into [0, 360).
		var h = (Math.Atan2(b, a) * 180.0 / Math.PI + 360.0) % 360.0;
		var e = 0.25 * (Math.Cos(h * Math.PI / 180.0 + 2.0) + 3.8);
		var p = (2.0 * ra + ga + 0.05 * ba - 0.305) * _nbb;
		// A negative achromatic response is clamped to 0, which gives J = 0 instead of NaN from a
		// fractional power.
		var j = 100.0 * Math.Pow(Math.Max(p, 0.0) / _aw, _c * _z);
		var q = 4.0 / _c * Math.Sqrt(j / 100.0) * (_aw + 4.0) * Math.Pow(_fl, 0.25);
		var t = Math.Pow(3846.153846153846 * _nc * _ncb * e * Math.Sqrt(a * a + b * b) / (ra + ga + 1.05 * ba), 0.9) * Math.Sqrt(j / 100.0) * Math.Pow(1.64 - Math.Pow(0.29, _n), 0.73);
		var m = t * Math.Pow(_fl, 0.25);
		// Guards black, where Q is 0 and m/q would be undefined.
		var s = q > 0.0 ? 100.0 * Math.Sqrt(m / q) : 0.0;
		return new Cam16Appearance(j, t, h, HueQuadrature(h), q, m, s);
	}

	private static double HueQuadrature(double hue)
	{
		// Example: hue 10 becomes 370, and the loop stops at index 3. n1 = 132.47/1.2 ≈ 110.39 and
		// n2 = 10.14/0.8 ≈ 12.68, so H ≈ 300 + 89.7 = 389.7.
		var value = hue < UniqueHues[0] ? hue + 360.0 : hue;
		var index = 0;
		while (index < 3 && value >= UniqueHues[index + 1])
		{
			index++;
		}

		var n1 = (value - UniqueHues[index]) / Eccentricities[index];
		var n2 = (UniqueHues[index + 1] - value) / Eccentricities[index + 1];
		return Quadratures[index] + 100.0 * n1 / (n1 + n2);
	}

	private double Compress(double value)
	{
		// The power works on the magnitude and the sign is restored afterwards, so negative
		// channel values respond symmetrically. The +0.1 offset is added in both cases.
		var p = Math.Pow(_fl * Math.Abs(value) / 100.0, 0.42);
		return Math.Sign(value) * 400 * p / (p + 27.13) + 0.1;
	}

	private static double[] Multiply(double x, double y, double z)
	{
		return
		[
			M16[0, 0] * x + M16[0, 1] * y + M16[0, 2] * z,
			M16[1, 0] * x + M16[1, 1] * y + M16[1, 2] * z,
			M16[2, 0] * x + M16[2, 1] * y + M16[2, 2] * z
		];
	}
}
