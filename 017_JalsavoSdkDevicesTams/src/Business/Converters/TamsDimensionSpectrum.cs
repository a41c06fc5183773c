using System.Collections.Generic;
using System.Linq;
using Jalsavo.Sdk.Devices.Tams.Models;

namespace Jalsavo.Sdk.Devices.Tams.Business.Converters;

/// <summary>
/// Attaches the dimensional spectrum (100 points, 0.1 mm..10.0 mm) carried by
/// current HighGloss rows to the result DTO.
/// </summary>
public static class TamsDimensionSpectrum
{
    /// <summary>Spectrum point count per row.</summary>
    public const int Points = 100;

    /// <summary>
    /// Step index 1..100 mapped to wavelength in mm, i.e. 0.1 mm..10.0 mm in 0.1 mm steps.
    /// </summary>
    public static IReadOnlyList<float> Wavelengths { get; } =
        Enumerable.Range(1, Points).Select(step => step / 10f).ToArray();

    /// <summary>
    /// Leaves the DTO untouched when the spectrum is rejected, so earlier values on it survive.
    /// </summary>
    public static void Apply(TamsCompositeResultDto result, IReadOnlyList<float>? spectrum)
    {
        // Missing, mis-sized, non-finite or all-zero spectra carry no meaningful data.
        if (spectrum == null || spectrum.Count != Points
            || spectrum.Any(value => !float.IsFinite(value))
            || spectrum.All(value => value == 0f))
        {
            return;
        }

        // Copies are stored so later changes to the caller's list or the shared wavelength array
        // do not reach the DTO.
        result.DimensionSpectrum = spectrum.ToList();
        result.DimensionWavelengths = Wavelengths.ToList();
    }
}
