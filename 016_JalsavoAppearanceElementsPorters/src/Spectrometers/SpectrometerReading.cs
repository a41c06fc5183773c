/*
 * Holds one spectrometer measurement as an immutable record, where any metadata field or either
 * data list may be null.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.AppearanceElements.Porters.Devices.Spectrometers;

/// <summary>
/// Record equality compares the two lists by reference, so separate lists with equal contents make
/// readings unequal.
/// </summary>
public sealed record SpectrometerReading(
    string? Software,
    string? Name,
    string? Serial,
    DateTimeOffset? Timestamp,
    double? IntegrationTimeMs,
    int? Averaging,
    int? Smoothing,
    bool? Referenced,
    SpectrumQuantity? Quantity,
    IReadOnlyList<double>? Wavelengths,
    IReadOnlyList<double>? Values);
