using System;
using System.Collections.Generic;
using Konicaminolta;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business.DTOs;

/// <summary>
/// Complete reading data from a spectrophotometer measurement
/// </summary>
internal sealed record SpectrophotometerReading
{
    /// <summary>
    /// Color values for each measurement condition
    /// </summary>
    public required IReadOnlyList<SpectrophotometerConditionReading> Conditions { get; init; }

    /// <summary>
    /// Spectral data of the measurement
    /// </summary>
    public List<double>? Spectral { get; init; }

    /// <summary>
    /// Gloss value
    /// </summary>
    public double? Gloss { get; init; }

    /// <summary>
    /// Wavelength start of the measurement
    /// </summary>
    public int WaveLengthStart { get; init; }

    /// <summary>
    /// Wavelength pitch of the measurement
    /// </summary>
    public int WaveLengthPitch { get; init; }

    /// <summary>
    /// Timestamp of the measurement
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
}

/// <summary>
/// Reading data for a single measurement condition (e.g., SCI, SCE)
/// </summary>
internal sealed record SpectrophotometerConditionReading
{
    /// <summary>
    /// Condition name (e.g., "SCI", "SCE")
    /// </summary>
    public required string Condition { get; init; }


    /// <summary>
    /// Values per colour space for this condition; the list length and order depend on the colour
    /// space.
    /// </summary>
    public required Dictionary<ColorSpace, List<double>> ColorValues { get; init; }
}
