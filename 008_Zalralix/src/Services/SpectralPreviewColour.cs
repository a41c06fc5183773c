using Jalsavo.AppearanceElements.Porters.Devices.Envi;
using Jalsavo.SolneLia.Business.Colour;

namespace Zalralix.Services;

/// <summary>
/// Colour on an imported spectral preview: the per-pixel colour and the colour of the spatially averaged spectrum.
/// One engine and one illuminant decide both, so the per-pixel figures and the mean describe the same light.
///
/// The colour is the cube's reflectance under the viewer's colour conditions. It is computed per pixel as well as once for the whole preview,
/// and the per-pixel colours are kept as triples of <c>float</c>.
/// </summary>
public sealed class SpectralPreviewColour
{
    /// <summary>
    /// Private so instances come only from Compute, which pairs the figures with the engine and
    /// conditions that produced them.
    /// </summary>
    private SpectralPreviewColour(ColourConditions conditions, SpectralColorimetry engine, float[]? lab, CieLab? mean)
    {
        Conditions = conditions;
        Engine = engine;
        Lab = lab;
        Mean = mean;
    }

    /// <summary>The colour conditions the figures were computed under.</summary>
    public ColourConditions Conditions { get; }

    /// <summary>The engine a CIE XYZ triple comes from, for a colour computed on demand rather than stored, which is how <see cref="Ucs"/> reaches a pixel.</summary>
    public SpectralColorimetry Engine { get; }

    /// <summary>L*, a* and b* under <see cref="Conditions"/>, three floats per pixel.</summary>
    public float[]? Lab { get; }

    /// <summary>The L*a*b* of the spatially averaged spectrum, or <c>null</c> where that spectrum is not finite.</summary>
    public CieLab? Mean { get; }

    /// <summary>
    /// What the colour was computed with: the engine's label and its wavelength range.
    /// </summary>
    public string Basis => $"{Engine.Label}, {Engine.RangeLabel}";

    /// <summary>Every pixel's colour as CAM16-UCS coordinates, three floats per pixel; a pixel whose XYZ is not finite gets <c>NaN</c>.</summary>
    public float[]? Ucs(SpectralPreviewCube cube, Cam16 model)
    {
        var bands = cube.Bands;
        var pixels = cube.Width * cube.Height;
        // Three floats per pixel in J, a, b order, matching the layout of Lab.
        var ucs = new float[pixels * 3];
        var reflectance = new double[bands];
        for (var pixel = 0; pixel < pixels; pixel++)
        {
            for (var band = 0; band < bands; band++)
            {
                // The cube is band-interleaved per pixel: pixel p, band b sits at p * bands + b,
                // e.g. with 4 bands pixel 2 band 1 is index 9.
                reflectance[band] = cube.Reflectance[pixel * bands + band];
            }

            var (x, y, z) = Engine.Xyz(reflectance);
            // Only Y is tested; a pixel whose Y is finite is passed on to the appearance model
            // whatever X and Z hold.
            if (!double.IsFinite(y))
            {
                ucs[pixel * 3] =
                    ucs[pixel * 3 + 1] =
                        ucs[pixel * 3 + 2] = float.NaN;
            }
            else
            {
                var appearance = model.Appearance(x, y, z);
                ucs[pixel * 3] = (float)appearance.UcsJ;
                ucs[pixel * 3 + 1] = (float)appearance.UcsA;
                ucs[pixel * 3 + 2] = (float)appearance.UcsB;
            }
        }

        return ucs;
    }

    /// <summary>
    /// Computes L*a*b* for every pixel, and for the spatially-averaged spectrum, under <paramref name="conditions"/>'s whitepoint,
    /// or returns <c>null</c> where the cube's wavelengths do not cover the visible range.
    ///
    /// The pixels are taken through one set of integration weights for the whole cube; bands whose weights are all zero are skipped,
    /// and a pixel with a non-finite reflectance in a weighted band gets <c>NaN</c>.
    /// </summary>
    public static SpectralPreviewColour? Compute(SpectralPreviewCube cube, ColourConditions conditions)
    {
        SpectralColorimetry? engine = null;
        // Fewer than three wavelengths leaves no engine, so the method returns null rather than
        // extrapolating from one or two bands.
        if (cube.Wavelengths.Length >= 3)
        {
            // HoldEnds extends the outermost reflectances; the CoversVisible check that follows
            // still rejects a cube that falls short of the visible range.
            engine = SpectralColorimetry.For(cube.Wavelengths, conditions, SpectralExtrapolation.NearestValue);
        }

        if (engine is null || !engine.CoversVisible)
        {
            return null;
        }

        var (xWeights, yWeights, zWeights) = engine.Weights;
        var (whiteX, whiteY, whiteZ) = engine.White;
        var bands = cube.Bands;
        var pixels = cube.Width * cube.Height;
        var lab = new float[pixels * 3];
        for (var pixel = 0; pixel < pixels; pixel++)
        {
            var x = 0.0;
            var y = 0.0;
            var z = 0.0;
            var usable = true;
            for (var band = 0; band < bands; band++)
            {
                // A band with all three weights zero adds nothing to XYZ, so skipping it keeps a
                // non-finite reflectance there from marking the pixel NaN.
                if (xWeights[band] == 0.0 && yWeights[band] == 0.0 && zWeights[band] == 0.0)
                {
                    continue;
                }

                var value = cube.Reflectance[pixel * bands + band];
                // One non-finite weighted band voids the whole pixel, since a partial sum would
                // give a plausible but wrong colour.
                if (!float.IsFinite(value))
                {
                    usable = false;
                    break;
                }

                x += value * xWeights[band];
                y += value * yWeights[band];
                z += value * zWeights[band];
            }

            if (!usable)
            {
                lab[pixel * 3] = lab[pixel * 3 + 1] = lab[pixel * 3 + 2] = float.NaN;

                continue;
            }

            var appearance = CieLab.FromXyz(x, y, z, whiteX, whiteY, whiteZ);
            lab[pixel * 3] = (float)appearance.L;
            lab[pixel * 3 + 1] = (float)appearance.A;
            lab[pixel * 3 + 2] = (float)appearance.B;
        }

        var meanSpectrum = cube.MeanSpectrum(0, 0, cube.Width, cube.Height);
        // The mean spectrum can still hold non-finite bands even when most pixels are usable, so
        // Mean is null rather than NaN in that case.
        var mean = meanSpectrum.All(double.IsFinite)
            ? engine.Lab(meanSpectrum)
            : null;
        return new SpectralPreviewColour(conditions, engine, lab, mean);
    }
}
