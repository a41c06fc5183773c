namespace Jalsavo.DataVault.SyntheticData;

/// <summary>A reflectance spectrum in percent on its wavelengths in nm.</summary>
public sealed record SyntheticSpectrum(IReadOnlyList<double> Wavelengths, double[] Reflectance);

/// <summary>
/// Generates paint-like reflectance spectra and instrument readings of them from a seeded generator.
/// </summary>
public static class SyntheticSpectra
{
    /// <summary>The wavelengths a CM-25cG reports: 400–700 nm in 10 nm steps.</summary>
    public static readonly IReadOnlyList<double> Cm25CgWavelengths = Enumerable.Range(0, 31).Select(index => 400 + index * 10.0).ToList();

    /// <summary>
    /// A paint sample: a base level of 3–15 % with one to three absorption-free bands, each a
    /// gaussian of 10–70 % over 25–90 nm, and at times a rising red edge, held within 0.5–100 %.
    /// </summary>
    public static SyntheticSpectrum Sample(IReadOnlyList<double> wavelengths, Random random)
    {
        var level = SyntheticSurfaces.Uniform(random, 3, 15);
        var bands = Enumerable.Range(0, 1 + random.Next(3))
            .Select(_ => (Height: SyntheticSurfaces.Uniform(random, 10, 70), Centre: SyntheticSurfaces.Uniform(random, 400, 700), Width: SyntheticSurfaces.Uniform(random, 25, 90)))
            .ToList();
        // Half of the samples get an edge, such as reds and yellows have.
        var edge = random.NextDouble() < 0.5
            ? (Height: SyntheticSurfaces.Uniform(random, 20, 70), Position: SyntheticSurfaces.Uniform(random, 480, 640))
            : (Height: 0.0, Position: 0.0);
        var reflectance = wavelengths.Select(wavelength =>
        {
            var value = level
                + bands.Sum(band => band.Height * Math.Exp(-Math.Pow(wavelength - band.Centre, 2) / (2 * band.Width * band.Width)))
                + edge.Height / (1 + Math.Exp(-(wavelength - edge.Position) / 12));
            return Math.Clamp(value, 0.5, 100);
        }).ToArray();
        return new SyntheticSpectrum(wavelengths, reflectance);
    }

    /// <summary>
    /// One reading of a sample: the whole spectrum scaled by one gain drawn with the given relative
    /// spread (the placement and the lamp), plus noise of the given percent per wavelength, never
    /// below zero.
    /// </summary>
    public static SyntheticSpectrum Reading(SyntheticSpectrum sample, Random random, double gainSpread = 0.002, double noise = 0.02)
    {
        var gain = 1 + SyntheticSurfaces.Gaussian(random) * gainSpread;
        var reflectance = sample.Reflectance
            .Select(value => Math.Max(0, value * gain + SyntheticSurfaces.Gaussian(random) * noise))
            .ToArray();
        return sample with { Reflectance = reflectance };
    }
}
