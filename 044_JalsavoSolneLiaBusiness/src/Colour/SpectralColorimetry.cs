using System.Globalization;

namespace Jalsavo.SolneLia.Business.Colour;

/// <summary>
/// Tristimulus weights for one wavelength grid, illuminant and observer: the illuminant times the
/// colour-matching functions, taken at every whole nanometre and shared between the two measured
/// wavelengths on either side, normalised so that a perfect white has Y = 100.
/// </summary>
public sealed class SpectralColorimetry
{
    private readonly double[] _wx;
    private readonly double[] _wy;
    private readonly double[] _wz;

    public SpectralColorimetry(IReadOnlyList<double> wavelengths, Spd illuminant, int observer, string conditionsLabel = null,
        SpectralExtrapolation extrapolation = SpectralExtrapolation.NearestValue)
    {
        if (wavelengths.Count < 2)
        {
            throw new ArgumentException("A spectrum needs at least two wavelengths.", nameof(wavelengths));
        }
        for (int i = 1; i < wavelengths.Count; i++)
        {
            if (!(wavelengths[i] > wavelengths[i - 1]))
            {
                throw new ArgumentException("Wavelengths must be strictly increasing.", nameof(wavelengths));
            }
        }
        (Spd xBar, Spd yBar, Spd zBar) = CieTables.ColourMatchingFunctions(observer);
        Illuminant = illuminant;
        Observer = observer;
        Label = conditionsLabel ?? $"{illuminant.Name}/{observer}°";
        Wavelengths = wavelengths;
        int count = wavelengths.Count;
        _wx = new double[count];
        _wy = new double[count];
        _wz = new double[count];

        // NearestValue integrates over the whole observer range and relies on At to hold the
        // spectrum's end values; None clips to the overlap. For example, a 400–700 nm grid with a
        // 360–830 nm observer runs 360..830 with held ends, or 400..700 clipped.
        bool holdEnds = extrapolation == SpectralExtrapolation.NearestValue;
        double first = Math.Ceiling(holdEnds ? xBar.Wavelengths[0] : Math.Max(wavelengths[0], xBar.Wavelengths[0]));
        double last = Math.Floor(holdEnds ? xBar.Wavelengths[^1] : Math.Min(wavelengths[count - 1], xBar.Wavelengths[^1]));
        double sumY = 0;
        int segment = 0;
        // One step per whole nanometre, independent of the measured spacing, so a 10 nm grid and a
        // 1 nm grid weight the same light alike.
        for (double wl = first; wl <= last; wl++)
        {
            // The segment only moves forward, because wl increases; it stops at count − 2 so
            // segment + 1 stays a valid index, and wavelengths past the last measured one stay on
            // the final segment.
            while (segment < count - 2 && wl > wavelengths[segment + 1])
            {
                segment++;
            }
            // The clamp gives a point before the first or after the last wavelength all of its
            // weight at the nearest end, which is what holds the end values. Between 400 and 410
            // nm, 403 nm gives t = 0.3, so 70% goes to 400 and 30% to 410.
            double t = Math.Clamp((wl - wavelengths[segment]) / (wavelengths[segment + 1] - wavelengths[segment]), 0, 1);
            double power = illuminant.At(wl);
            double x = power * xBar.At(wl);
            double y = power * yBar.At(wl);
            double z = power * zBar.At(wl);
            sumY += y;
            _wx[segment] += (1 - t) * x;
            _wy[segment] += (1 - t) * y;
            _wz[segment] += (1 - t) * z;
            _wx[segment + 1] += t * x;
            _wy[segment + 1] += t * y;
            _wz[segment + 1] += t * z;
        }
        // Zero when the grid and observer do not overlap in None mode, or when the illuminant has
        // no power there.
        if (sumY <= 0)
        {
            throw new ArgumentException(
                $"The spectrum ({wavelengths[0]}–{wavelengths[count - 1]} nm) does not overlap the visible range of {Label}.", nameof(wavelengths));
        }
        // Normalises against the Y summed over the same integrated range, so a reflectance of 1
        // everywhere gives Y = 100 in either mode.
        double scale = 100 / sumY;
        for (int i = 0; i < count; i++)
        {
            _wx[i] *= scale;
            _wy[i] *= scale;
            _wz[i] *= scale;
        }

        Extrapolation = extrapolation;
        // Measured only from the grid and the observer, never from the extrapolation mode, so it
        // always reports the range that was actually measured.
        RangeStart = Math.Max(Math.Ceiling(wavelengths[0]), xBar.Wavelengths[0]);
        RangeEnd = Math.Min(Math.Floor(wavelengths[count - 1]), xBar.Wavelengths[^1]);
        White = (_wx.Sum(), _wy.Sum(), _wz.Sum());
    }

    /// <summary>The colorimetry for a set of conditions, or <c>null</c> when its illuminant is unknown.</summary>
    public static SpectralColorimetry For(IReadOnlyList<double> wavelengths, ColourConditions conditions,
        SpectralExtrapolation extrapolation = SpectralExtrapolation.NearestValue)
    {
        Spd illuminant = CieTables.Illuminant(conditions.Illuminant);
        return illuminant is null
            ? null
            : new SpectralColorimetry(wavelengths, illuminant, conditions.Observer, conditions.Label, extrapolation);
    }

    public Spd Illuminant { get; }

    public int Observer { get; }

    public string Label { get; }

    public IReadOnlyList<double> Wavelengths { get; }

    public SpectralExtrapolation Extrapolation { get; }

    /// <summary>The first whole wavelength that both the spectrum and the observer cover.</summary>
    public double RangeStart { get; }

    /// <summary>The last whole wavelength that both the spectrum and the observer cover.</summary>
    public double RangeEnd { get; }

    /// <summary>The covered range in nanometres, marked as extrapolated when the end values are held short of 360–830 nm.</summary>
    public string RangeLabel => string.Create(CultureInfo.InvariantCulture,
        $"{RangeStart:0}–{RangeEnd:0} nm{(Extrapolation == SpectralExtrapolation.NearestValue && (RangeStart > 360 || RangeEnd < 830) ? ", extrapolated" : "")}");

    /// <summary>Whether the covered range reaches from 410 nm to 690 nm.</summary>
    public bool CoversVisible => RangeStart <= 410 && RangeEnd >= 690;

    /// <summary>The tristimulus values of a perfect white.</summary>
    public (double X, double Y, double Z) White { get; }

    /// <summary>The tristimulus values of a reflectance spectrum on the wavelength grid; NaN when a weighted value is not finite.</summary>
    public (double X, double Y, double Z) Xyz(IReadOnlyList<double> reflectance)
    {
        if (reflectance.Count != _wx.Length)
        {
            throw new ArgumentException($"Expected {_wx.Length} values, got {reflectance.Count}.", nameof(reflectance));
        }
        double x = 0;
        double y = 0;
        double z = 0;
        for (int i = 0; i < _wx.Length; i++)
        {
            // Skipping wavelengths with zero weight means a NaN outside the integrated range
            // cannot turn the result into NaN.
            if (_wx[i] == 0 && _wy[i] == 0 && _wz[i] == 0)
            {
                continue;
            }
            double value = reflectance[i];
            if (!double.IsFinite(value))
            {
                // A single non-finite value inside the range makes all three results NaN, instead
                // of leaving a partial sum.
                return (double.NaN, double.NaN, double.NaN);
            }
            x += value * _wx[i];
            y += value * _wy[i];
            z += value * _wz[i];
        }
        return (x, y, z);
    }

    /// <summary>The CIELAB values of a reflectance spectrum, relative to <see cref="White"/>.</summary>
    public CieLab Lab(IReadOnlyList<double> reflectance)
    {
        (double x, double y, double z) = Xyz(reflectance);
        // White is the sum of the weights, which is Y = 100 and the matching X and Z, so Lab is
        // relative to the same illuminant and observer.
        return CieLab.FromXyz(x, y, z, White.X, White.Y, White.Z);
    }

    /// <summary>The weights per wavelength for X, Y and Z.</summary>
    public (double[] X, double[] Y, double[] Z) Weights => (_wx, _wy, _wz);
}

/// <summary>
/// What to do with wavelengths outside the range a spectrum was measured over.
/// </summary>
public enum SpectralExtrapolation
{
    /// <summary>The end values are held over the observer's whole range; the default.</summary>
    NearestValue,

    /// <summary>Only the overlap of the two ranges is integrated over; wavelengths outside it are ignored.</summary>
    None,
}

/// <summary>CIECAM16 viewing surround.</summary>
public enum Cam16Surround { Average, Dim, Dark }
