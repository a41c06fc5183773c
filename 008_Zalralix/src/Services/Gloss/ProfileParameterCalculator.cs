using Jalsavo.SolneLia.Business;

namespace Zalralix.Services.Gloss;

/// <summary>
/// One amplitude-parameter set for a single topography band, DIN EN ISO 4287 / 3274 naming:
/// the band is the prefix (P = original profile, W = waviness, R = roughness), the parameter is the
/// suffix.
/// </summary>
public sealed record ProfileParameterSet(
    string Prefix,
    double Ra,
    double Rq,
    double Rz,
    double Rmax,
    double Rt,
    double RSm,
    double RPc);

/// <summary>
/// Profile amplitude parameters, from a measured line. The waviness and roughness bands are split by
/// Gaussian filtering at the shared cutoff. Each band's set carries DIN EN ISO 4287 / 3274 names with its
/// own prefix, so the consumer never guesses which band a value belongs to.
/// </summary>
public static class ProfileParameterMath
{
    const int RzSegments = 5;
    const int MinimumSamples = 10;
    const double MillimetersPerCentimeter = 10d;

    /// <summary>The level used for the peak count.</summary>
    public const double PeakCountLevel = 0.5;

    /// <summary>The prefix for each band's parameter set. Public so the callers that compute parameter
    /// values one band at a time label them with the same convention.</summary>
    public static string PrefixOf(TopographyBand band) => band switch
    {
        TopographyBand.Original => "P",
        TopographyBand.Waviness => "W",
        _ => "R"
    };

    /// <summary>
    /// One band's filtered profile line, for callers that want a single band's line rather than the
    /// full profile-parameter set. The heights are levelled first, then filtered for the band.
    /// Returns null when the line is too coarse to filter meaningfully.
    /// </summary>
    public static IReadOnlyList<GraphCoord>? FilterProfileLine(IReadOnlyList<GraphCoord> profileLine, TopographyBand band, double cutoffMm)
    {
        // Lines shorter than ten samples are rejected here and again when parameters are computed,
        // so both entry points share the same minimum.
        if (profileLine == null || profileLine.Count < MinimumSamples)
            return null;

        var count = profileLine.Count;
        var heights = new double[count];
        for (var c = 0; c < count; c++)
            heights[c] = profileLine[c].Y;

        // Levelling runs in place on the copied heights, before any filter, so every band starts
        // from the same levelled line and the caller's coordinates are left untouched.
        SurfaceCalculations.LevelProfile(heights);

        var spacingMm = Spacing(profileLine);

        // Waviness = heights low-passed at the cutoff; Roughness = the residual; Base = the low-pass at
        // 0.5 mm minus waviness; Fine = heights minus the low-pass at 0.5 mm.
        var band2 = band switch
        {
            TopographyBand.Waviness => LowPass(heights, spacingMm, cutoffMm),
            TopographyBand.Roughness => Subtract(heights, LowPass(heights, spacingMm, cutoffMm)),
            TopographyBand.Base => Subtract(LowPass(heights, spacingMm, 0.5), LowPass(heights, spacingMm, cutoffMm)),
            TopographyBand.Fine => Subtract(heights, LowPass(heights, spacingMm, 0.5)),
            _ => heights
        };

        var filtered = new GraphCoord[count];
        // Each filtered height keeps its original X, so the output has the same length and order
        // as the input.
        for (var c = 0; c < count; c++)
            filtered[c] = new GraphCoord(profileLine[c].X, band2[c]);

        return filtered;
    }

    /// <summary>
    /// The amplitude-parameter set for the original profile of one line, filtered at a 2.5 mm cutoff and
    /// measured by <see cref="FromFilteredProfileLine"/>.
    /// </summary>
    public static ProfileParameterSet? FromProfileLine(IReadOnlyList<GraphCoord> profileLine)
    {
        // The line is filtered as Original, so the heights are only levelled, never band-filtered;
        // the 2.5 mm cutoff has no effect on the result.
        return FromFilteredProfileLine(FilterProfileLine(profileLine, TopographyBand.Original, 2.5), PrefixOf(TopographyBand.Original));
    }

    /// <summary>
    /// The parameter set for a profile line the caller has already filtered. Returns null when the line
    /// is missing or too short.
    /// </summary>
    public static ProfileParameterSet? FromFilteredProfileLine(IReadOnlyList<GraphCoord>? filteredLine, string prefix)
    {
        if (filteredLine == null || filteredLine.Count < MinimumSamples)
            return null;

        var count = filteredLine.Count;
        var heights = new double[count];
        for (var c = 0; c < count; c++)
            heights[c] = filteredLine[c].Y;

        var spacingMm = Spacing(filteredLine);
        // The profile length runs over count - 1 intervals, not count samples. Example: 0.01 mm
        // spacing over 501 samples gives 5 mm, or 0.5 cm.
        var profileLengthCm = spacingMm * (count - 1) / MillimetersPerCentimeter;
        var peakCount = SurfaceCalculations.PeakCountProfile(heights, PeakCountLevel);

        return new ProfileParameterSet(
            Prefix: prefix,
            Ra: SurfaceCalculations.RaProfile(heights),
            Rq: SurfaceCalculations.RqProfile(heights),
            Rz: SurfaceCalculations.RzProfile(heights, RzSegments),
            Rmax: SurfaceCalculations.RmaxProfile(heights, RzSegments),
            Rt: SurfaceCalculations.RtTotalProfileHeight(heights),
            RSm: SurfaceCalculations.RSmProfile(heights, spacingMm),
            RPc: peakCount >= 0 && profileLengthCm > 0 ? peakCount / profileLengthCm : double.NaN);
    }

    /// <summary>The profile line's mean sample spacing: the absolute X-extent divided by the number of
    /// intervals.</summary>
    static double Spacing(IReadOnlyList<GraphCoord> line) =>
        Math.Abs(line[^1].X - line[0].X) / (line.Count - 1);

    /// <summary>
    /// Gaussian low-pass of the heights at the cutoff wavelength (mm). The heights are returned unchanged
    /// when the spacing is not positive.
    /// </summary>
    static double[] LowPass(double[] heights, double spacing, double cutoffMm)
    {
        // Written as a negated comparison so that NaN spacing also returns the input unchanged. In
        // that case Roughness and Fine come out all zero, and Base equals Waviness.
        if (!(spacing > 0))
            return heights;

        return ProfileMotifCalculations.GaussianLowPass(heights, spacing, cutoffMm);
    }

    static double[] Subtract(double[] a, double[] b)
    {
        var result = new double[a.Length];
        // Assumes b is at least as long as a. Every caller here passes arrays of equal length.
        for (var c = 0; c < a.Length; c++)
            result[c] = a[c] - b[c];
        return result;
    }
}
