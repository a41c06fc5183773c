namespace Jalsavo.SolneLia.Business.Lustre.Models;

/// <summary>
/// Gaussian fit of a lustre profile's specular peak on a constant diffuse baseline
/// (Reich &amp; Robbins). Heights and widths are in the units of the profile.
/// </summary>
/// <param name="DiffuseLevel">Constant baseline level.</param>
/// <param name="PeakHeight">Height of the Gaussian above the baseline.</param>
/// <param name="PeakPosition">Peak position along the profile, in profile units.</param>
/// <param name="Sigma">Gaussian standard deviation.</param>
/// <param name="FitQuality">Coefficient of determination; 1 is a perfect fit.</param>
/// <param name="Converged">Whether the optimiser met its convergence criterion.</param>
public readonly record struct LustreProfileFit(
    double DiffuseLevel,
    double PeakHeight,
    double PeakPosition,
    double Sigma,
    double FitQuality,
    bool Converged)
{
    /// <summary>Full width at half maximum of the specular peak (2√(2 ln 2) σ).</summary>
    public double HalfWidth => 2 * Math.Sqrt(2 * Math.Log(2)) * Sigma;
}

/// <summary>
/// Result of a lustre profile analysis over one image.
/// Widths and integrals are in profile units.
/// </summary>
public sealed record LustreProfileResult
{
    /// <summary>Direction actually analysed (vertical or horizontal).</summary>
    public required LustreProfileDirection Direction { get; init; }

    /// <summary>Mean luminance per row (vertical) or column (horizontal); NaN where fully masked.</summary>
    public required IReadOnlyList<double> Profile { get; init; }

    /// <summary>Number of profile positions with unmasked data.</summary>
    public required int ProfileLength { get; init; }

    /// <summary>Peak fit.</summary>
    public required LustreProfileFit Fit { get; init; }

    /// <summary>Whether a usable specular peak was found.</summary>
    public required bool HasSpecularBand { get; init; }

    /// <summary>Full width at half maximum of the specular band.</summary>
    public required double SpecularWidth { get; init; }

    /// <summary>Area under the Gaussian (diffuse level subtracted).</summary>
    public required double SpecularIntegral { get; init; }

    /// <summary>Area under the diffuse baseline over the analysed profile.</summary>
    public required double DiffuseIntegral { get; init; }

    /// <summary>Reich &amp; Robbins lustrousness: specular area over diffuse area × width.</summary>
    public required double ReichRobbins { get; init; }

    /// <summary>Peak height over diffuse level.</summary>
    public required double PeakToDiffuse { get; init; }

    /// <summary>Wortmann gloss index: specular area over total area of the integrated profile.</summary>
    public required double GlossIndexWortmann { get; init; }
}
