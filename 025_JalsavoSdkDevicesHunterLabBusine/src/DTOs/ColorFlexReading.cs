using System;
using System.Collections.Generic;
using Jalsavo.SolneLia.Business.Colour;

namespace Jalsavo.Sdk.Devices.HunterLab.Business.DTOs;

/// <summary>
/// A reflectance reading from a HunterLab spectrophotometer.
/// Contains the spectral data (wavelength + reflectance pairs), measurement conditions
/// (illuminant / observer combinations), and a timestamp.
/// </summary>
internal sealed record ColorFlexReading
{
    /// <summary>
    /// Ordered reflectance values.
    /// One value per wavelength sample returned by the instrument.
    /// </summary>
    public required IReadOnlyList<double> Reflectance { get; init; }

    /// <summary>
    /// Ordered wavelength values (nm), corresponding index-by-index
    /// with <see cref="Reflectance"/>.
    /// </summary>
    public required IReadOnlyList<double> Wavelengths { get; init; }

    /// <summary>
    /// Measurement conditions (illuminant + observer) that apply to the reading.
    /// </summary>
    public required IReadOnlyList<ColourConditions> Conditions { get; init; }

    /// <summary>Timestamp of the measurement capture.</summary>
    public required DateTimeOffset Timestamp { get; init; }
}
