using System;
using System.Collections.Generic;

namespace Jalsavo.AppearanceElements.Porters.Cxf.Base.Colorimetry;

/// <summary>A color in the CIE L*a*b* color space.</summary>
/// <remarks>Immutable, so it is safe to use as a dictionary key.</remarks>
public record CieLab(double L, double A, double B)
{
    /// <summary>The chroma (C*).</summary>
    public double Chroma => Math.Sqrt(A * A + B * B);

    /// <summary>The hue angle (h°) in degrees, in range <c>0..360</c>.</summary>
    public double HueAngle => (Math.Atan2(B, A) * 180.0 / Math.PI + 360.0) % 360.0;
}

/// <summary>Calculates CIE L*a*b* colors from spectral reflectance.</summary>
public static class Colorimetry
{
    /// <summary>
    /// Converts a spectral reflectance into the L*a*b* color of the pair
    /// <paramref name="illuminant"/> and <paramref name="observer"/>, relative to
    /// the perfect reflecting diffuser of the corresponding illuminant.
    /// </summary>
    public static CieLab ReflectanceToLab(
        IReadOnlyList<double> reflectance,
        double startWavelength,
        double increment,
        StandardIlluminant illuminant,
        StandardObserver observer)
    {
        var (x, y, z) = ReflectanceToXyz(reflectance, startWavelength, increment, illuminant, observer);
        // The white point is built from the same sample count, start and step as the measurement,
        // so sampling and truncation cancel in the ratio X/Xn. With a perfect white the result is
        // L* = 100, a* = b* = 0.
        var (xn, yn, zn) = WhitePoint(reflectance.Count, startWavelength, increment, illuminant, observer);
        return XyzToLab(x, y, z, xn, yn, zn);
    }

    /// <summary>Integrates a reflectance over the illuminant and the color matching functions.</summary>
    public static (double X, double Y, double Z) ReflectanceToXyz(
        IReadOnlyList<double> reflectance,
        double startWavelength,
        double increment,
        StandardIlluminant illuminant,
        StandardObserver observer)
    {
        var spd = Spd(illuminant);
        var (xBar, yBar, zBar) = Cmf(observer);

        var x = 0.0;
        var y = 0.0;
        var z = 0.0;
        var normalization = 0.0;
        for (var index = 0; index < reflectance.Count; index++)
        {
            var wavelength = startWavelength + index * increment;
            var illuminance = Sample(spd, wavelength);
            x += reflectance[index] * illuminance * Sample(xBar, wavelength);
            y += reflectance[index] * illuminance * Sample(yBar, wavelength);
            z += reflectance[index] * illuminance * Sample(zBar, wavelength);
            normalization += illuminance * Sample(yBar, wavelength);
        }

        // A spectrum whose samples all fall outside the tables, or an empty one, has nothing to
        // weight against. It returns black instead of dividing by zero.
        if (normalization <= 0.0)
        {
            return (0.0, 0.0, 0.0);
        }

        // Scales Y to 100 for a perfect white over the same samples. A reflectance of 1.0 at every
        // sample therefore gives Y = 100, so reflectance is expected as a fraction, not a
        // percentage.
        var scale = 100.0 / normalization;
        return (scale * x, scale * y, scale * z);
    }

    /// <summary>The white point of the illuminant and observer pair.</summary>
    public static (double X, double Y, double Z) WhitePoint(
        int sampleCount,
        double startWavelength,
        double increment,
        StandardIlluminant illuminant,
        StandardObserver observer)
    {
        var white = new double[sampleCount];
        Array.Fill(white, 1.0);
        return ReflectanceToXyz(white, startWavelength, increment, illuminant, observer);
    }

    /// <summary>Applies the CIE L*a*b* transformation to tristimulus values.</summary>
    public static CieLab XyzToLab(double x, double y, double z, double xn, double yn, double zn)
    {
        // A zero white point component, which happens when normalization fails, makes these ratios
        // NaN or infinite.
        var fx = LabF(x / xn);
        var fy = LabF(y / yn);
        var fz = LabF(z / zn);
        return new CieLab(116.0 * fy - 16.0, 500.0 * (fx - fy), 200.0 * (fy - fz));
    }

    /// <summary>Calculates the CIE76 color difference (ΔE*ab) between two L*a*b* colors.</summary>
    public static double DeltaE(CieLab first, CieLab second)
    {
        var l = first.L - second.L;
        var a = first.A - second.A;
        var b = first.B - second.B;
        return Math.Sqrt(l * l + a * a + b * b);
    }

    private static double LabF(double t)
    {
        const double delta = 6.0 / 29.0;
        // Above (6/29)³ ≈ 0.008856 the cube root is used. Below it, the linear segment meets the
        // cube root at that point with matching value and slope, so dark colours avoid the steep
        // cube root near zero.
        return t > delta * delta * delta
            ? Math.Cbrt(t)
            : t / (3 * delta * delta) + 4.0 / 29.0;
    }

    private static double Sample(double[] table, double wavelength)
    {
        // The tables are taken to start at 360 nm in 5 nm steps. For 432 nm the index is 14.4,
        // giving 40% of the way from entry 14 to 15. Wavelengths outside the table count as zero.
        var index = (wavelength - 360.0) / 5.0;
        if (index < 0 || index > table.Length - 1)
        {
            return 0.0;
        }

        var lower = (int)index;
        // At the last entry there is no upper neighbour to interpolate with, so that value is
        // returned as it is.
        if (lower == table.Length - 1)
        {
            return table[lower];
        }

        var fraction = index - lower;
        return table[lower] + fraction * (table[lower + 1] - table[lower]);
    }

    /// <summary>
    /// Any value other than D50, A or C, including an undefined enum value, falls back to D65.
    /// </summary>
    private static double[] Spd(StandardIlluminant illuminant) =>
        illuminant switch
        {
            StandardIlluminant.D50 => CieData.D50,
            StandardIlluminant.A => CieData.IlluminantA,
            StandardIlluminant.C => CieData.IlluminantC,
            _ => CieData.D65
        };

    /// <summary>
    /// Everything that is not Deg2 uses the 10° functions.
    /// </summary>
    private static (double[] X, double[] Y, double[] Z) Cmf(StandardObserver observer) =>
        observer switch
        {
            StandardObserver.Deg2 => (CieData.XBar2, CieData.YBar2, CieData.ZBar2),
            _ => (CieData.XBar10, CieData.YBar10, CieData.ZBar10)
        };
}

/// <summary>The standard illuminants supported for colorimetry.</summary>
public enum StandardIlluminant
{
    D65,
    D50,
    A,
    C
}

/// <summary>The standard observers supported for colorimetry.</summary>
public enum StandardObserver
{
    Deg2,
    Deg10
}
