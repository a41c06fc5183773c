/*
 * Turns per-band reflectance spectra into CIE XYZ, Lab and sRGB for a fixed band layout and
 * viewing condition. The constructor resamples single-band unit spectra onto the 400–780 nm, 5 nm
 * grid and passes each one to the shared colorimetry routine, storing its XYZ as the weights for
 * that band. Xyz then just forms weighted sums over the bands. Lab normalises those sums by the
 * XYZ of an all-ones spectrum, and ToSrgb converts a tristimulus value into display bytes.
 */
using Jalsavo.AppearanceElements.Porters.Cxf.Base.Colorimetry;

namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// Integrates a reflectance spectrum against the CIE illuminant and observer over the
/// 400–780 nm / 5 nm grid, normalised to a perfect white reflector.
/// </summary>
public sealed class SpectralColour
{
    /// <summary>
    /// Weight of each band in X, Y and Z, indexed in the same order as Wavelengths.
    /// </summary>
    private readonly double[] _wx;
    private readonly double[] _wy;
    private readonly double[] _wz;
    /// <summary>
    /// XYZ of reflectance 1 in every band, used by Lab as the reference white.
    /// </summary>
    private readonly (double X, double Y, double Z) _white;

    public SpectralColour(IReadOnlyList<double> wavelengths, StandardIlluminant illuminant, StandardObserver observer)
    {
        Illuminant = illuminant;
        Observer = observer;
        Wavelengths = wavelengths;

        // One unit-reflectance response per band: integrating each one-hot spectrum gives the per-band weight.
        int bands = wavelengths.Count;
        _wx = new double[bands];
        _wy = new double[bands];
        _wz = new double[bands];
        double[] probe = new double[bands];
        for (int band = 0; band < bands; band++)
        {
            probe[band] = 1;
            (double x, double y, double z) = Colorimetry.ReflectanceToXyz(Resample(probe), StartWavelength, StepWavelength, illuminant, observer);
            _wx[band] = x;
            _wy[band] = y;
            _wz[band] = z;
            // The probe band is reset so the next iteration again holds a single 1.
            probe[band] = 0;
        }

        // After the loop the probe is all zeros, so filling it gives the perfect-white spectrum.
        Array.Fill(probe, 1);
        _white = Colorimetry.ReflectanceToXyz(Resample(probe), StartWavelength, StepWavelength, illuminant, observer);
    }

    public StandardIlluminant Illuminant { get; }
    public StandardObserver Observer { get; }
    public IReadOnlyList<double> Wavelengths { get; }

    /// <summary>True when the band set can represent the visible range.</summary>
    public static bool CoversVisible(IReadOnlyList<double> wavelengths) =>
        wavelengths.Count >= 3 && wavelengths.Min() <= 410 && wavelengths.Max() >= 700;

    public (double[] X, double[] Y, double[] Z, int[] Bands) Weights()
    {
        // Bands whose three weights are all zero, such as bands that interpolation never reaches,
        // are left out of the usable index list.
        int[] usable = Enumerable.Range(0, _wx.Length).Where(b => _wx[b] != 0 || _wy[b] != 0 || _wz[b] != 0).ToArray();
        return (_wx, _wy, _wz, usable);
    }

    public (double X, double Y, double Z) Xyz(Func<int, double> reflectance)
    {
        double x = 0, y = 0, z = 0;
        for (int b = 0; b < _wx.Length; b++)
        {
            // Zero-weight bands are skipped before calling the delegate, so the delegate is never
            // asked for their reflectance.
            if (_wy[b] == 0 && _wx[b] == 0 && _wz[b] == 0)
            {
                continue;
            }

            double value = reflectance(b);
            // NaN or infinite reflectance, for example from a band with no white-dark span, adds
            // nothing, which lowers the totals instead of making them NaN.
            if (!double.IsFinite(value))
            {
                continue;
            }

            x += value * _wx[b];
            y += value * _wy[b];
            z += value * _wz[b];
        }

        return (x, y, z);
    }

    public CieLab Lab(IReadOnlyList<double> spectrum)
    {
        (double X, double Y, double Z) = Xyz(b => spectrum[b]);
        return Colorimetry.XyzToLab(X, Y, Z, _white.X, _white.Y, _white.Z);
    }

    /// <summary>Converts a Y = 100 tristimulus value to 8-bit sRGB (D65 primaries).</summary>
    public static (byte R, byte G, byte B) ToSrgb((double X, double Y, double Z) xyz)
    {
        // Dividing by 100 brings a white with Y = 100 to unit luminance before applying the
        // linear-sRGB matrix.
        double x = xyz.X / 100, y = xyz.Y / 100, z = xyz.Z / 100;
        double r = 3.2404542 * x - 1.5371385 * y - 0.4985314 * z;
        double g = -0.9692660 * x + 1.8760108 * y + 0.0415560 * z;
        double b = 0.0556434 * x - 0.2040259 * y + 1.0572252 * z;
        return (Gamma(r), Gamma(g), Gamma(b));

        static byte Gamma(double linear)
        {
            // Out-of-gamut channels are clamped. Linear 0.5 encodes to about 0.7354, and 0.7354 ×
            // 255 = 187.5, which rounds to 188.
            linear = Math.Clamp(linear, 0, 1);
            double encoded = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
            return (byte)Math.Round(encoded * 255);
        }
    }

    // Cxf.Base.Colorimetry weights over the inclusive 400–780 nm / 5 nm grid (77 points).
    private const double StartWavelength = 400;
    private const double EndWavelength = 780;
    private const double StepWavelength = 5;

    private double[] Resample(IReadOnlyList<double> values)
    {
        // Gives (780 − 400) / 5 + 1 = 77 grid points.
        int points = (int)Math.Round((EndWavelength - StartWavelength) / StepWavelength) + 1;
        double[] grid = new double[points];
        for (int i = 0; i < points; i++)
        {
            grid[i] = Interpolate(values, StartWavelength + i * StepWavelength);
        }

        return grid;
    }

    /// <summary>
    /// Linear interpolation that requires the wavelengths in ascending order. Outside the band
    /// range it holds the end values. For bands at 398 and 402 nm with values 0 and 1, 400 nm gives
    /// t = 0.5 and a result of 0.5.
    /// </summary>
    private double Interpolate(IReadOnlyList<double> values, double wavelength)
    {
        int bands = Wavelengths.Count;
        if (wavelength <= Wavelengths[0])
        {
            return values[0];
        }

        if (wavelength >= Wavelengths[bands - 1])
        {
            return values[bands - 1];
        }

        int upper = 1;
        // The first two checks guarantee that some band lies above the wavelength, so this scan
        // stops before the end of the list.
        while (Wavelengths[upper] < wavelength)
        {
            upper++;
        }

        int lower = upper - 1;
        double span = Wavelengths[upper] - Wavelengths[lower];
        double t = (wavelength - Wavelengths[lower]) / span;
        return values[lower] + t * (values[upper] - values[lower]);
    }
}
