namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// Spectral capture access that exposes a calibrated reflectance value for every band. When the
/// importer was given a raw capture with dark and white references, the calibration happens while a
/// line is decoded so the calibrated data is not duplicated for the whole image.
/// </summary>
public sealed class ReflectanceCube : ISpectralCube
{
    private readonly EnviCube _cube;
    private readonly float[]? _dark;
    private readonly float[]? _span;

    private ReflectanceCube(EnviCube cube, float[]? dark, float[]? span)
    {
        _cube = cube;
        _dark = dark;
        _span = span;
    }

    public int Samples => _cube.Samples;
    public int Lines => _cube.Lines;
    public int Bands => _cube.Bands;
    public double[] Wavelengths => _cube.Header.Wavelengths;

    /// <summary>True when the values were computed from raw counts with white and dark references.</summary>
    public bool Computed => _dark != null;

    public static ReflectanceCube FromReflectance(EnviCube reflectance) => new(reflectance, null, null);

    /// <summary>Converts raw sensor counts to reflectance using the dark and white reference frames.</summary>
    public static ReflectanceCube FromRaw(EnviCube raw, EnviCube dark, EnviCube white)
    {
        // Lines are not compared: each reference is collapsed to one line, so it may have any line
        // count.
        if (dark.Samples != raw.Samples || white.Samples != raw.Samples
            || dark.Bands != raw.Bands || white.Bands != raw.Bands)
        {
            throw new FormatException($"Dark ({dark.Samples}×{dark.Bands}) and white reference ({white.Samples}×{white.Bands}) do not match the capture ({raw.Samples}×{raw.Bands}).");
        }

        // Averaging over all reference lines gives one level per sample and band, laid out
        // band-major (b × Samples + x), which Value relies on.
        float[] darkLevel = dark.LineAverage();
        float[] whiteLevel = white.LineAverage();
        float[] span = new float[darkLevel.Length];
        for (int b = 0; b < span.Length; b++)
        {
            span[b] = whiteLevel[b] - darkLevel[b];
        }

        return new ReflectanceCube(raw, darkLevel, span);
    }

    public float Value(int x, int y, int b)
    {
        float raw = _cube.Value(x, y, b);
        if (_dark == null)
        {
            return raw;
        }

        int index = b * Samples + x;
        float denominator = _span![index];
        // A white level at or below dark would give a zero or negative divisor, so those pixels
        // become NaN instead of Infinity or inverted values.
        return denominator > 0 ? (raw - _dark[index]) / denominator : float.NaN;
    }

    public void ReadLine(int y, float[] target)
    {
        _cube.ReadLine(y, target);
        if (_dark == null)
        {
            return;
        }

        // Here _dark and _span are indexed directly by b, so this assumes the line buffer shares
        // the band-major b × Samples + x layout of the reference arrays; with Samples = 4, band 2,
        // sample 1 sits at index 9.
        for (int b = 0; b < target.Length; b++)
        {
            float denominator = _span![b];
            target[b] = denominator > 0 ? (target[b] - _dark[b]) / denominator : float.NaN;
        }
    }

    public float[] Spectrum(int x, int y)
    {
        float[] spectrum = new float[Bands];
        for (int b = 0; b < Bands; b++)
        {
            spectrum[b] = Value(x, y, b);
        }

        return spectrum;
    }

    /// <summary>
    /// Negative width or height means "to the edge"; bounds are not checked against the cube.
    /// </summary>
    public double[] MeanSpectrum(int x0 = 0, int y0 = 0, int width = -1, int height = -1)
    {
        width = width < 0 ? Samples - x0 : width;
        height = height < 0 ? Lines - y0 : height;
        double[] sum = new double[Bands];
        int[] counts = new int[Bands];
        for (int y = y0; y < y0 + height; y++)
        {
            for (int x = x0; x < x0 + width; x++)
            {
                for (int b = 0; b < Bands; b++)
                {
                    float value = Value(x, y, b);
                    // NaN from unusable calibration is skipped per band, so each band averages
                    // only its finite pixels and turns NaN if none remain.
                    if (float.IsFinite(value))
                    {
                        sum[b] += value;
                        counts[b]++;
                    }
                }
            }
        }

        return sum.Select((value, b) => counts[b] > 0 ? value / counts[b] : double.NaN).ToArray();
    }

    /// <summary>Index of the band whose centre is closest to the requested wavelength.</summary>
    public int NearestBand(double nanometres)
    {
        // Without a full wavelength list, the requested value is treated as a band index, clamped
        // to the valid range.
        if (Wavelengths.Length != Bands)
        {
            return Math.Clamp((int)Math.Round(nanometres), 0, Bands - 1);
        }

        int best = 0;
        for (int b = 1; b < Bands; b++)
        {
            // Strict less-than keeps the lower band when two are equally close.
            if (Math.Abs(Wavelengths[b] - nanometres) < Math.Abs(Wavelengths[best] - nanometres))
            {
                best = b;
            }
        }

        return best;
    }
}
