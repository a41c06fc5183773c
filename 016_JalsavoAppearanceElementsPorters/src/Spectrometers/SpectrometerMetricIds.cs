/*
 * Source identifiers the spectrometer importer stores components under and the quantity helpers
 * look components up by; each component's name repeats its identifier.
 */
namespace Jalsavo.AppearanceElements.Porters.Devices.Spectrometers;

/// <summary>The identifiers of the components a spectrometer measurement is stored as.</summary>
public static class SpectrometerMetricIds
{
    public const string Spectrum = "SPECTRUM";
    public const string Wavelengths = "SPECTRUM_WAVELENGTHS";
    public const string Serial = "Str0001";
    /// <summary>
    /// Applying reflectance or transmittance renames this component to Spectrum.
    /// </summary>
    public const string Counts = "SPECTROMETER_VALUES";
    public const string Quantity = "SPECTROMETER_QUANTITY";
    public const string Software = "SPECTROMETER_SOFTWARE";
    public const string Referenced = "SPECTROMETER_REFERENCED";
    public const string IntegrationTime = "SPECTROMETER_INTEGRATION_TIME";
    public const string Averaging = "SPECTROMETER_AVERAGING";
    public const string Smoothing = "SPECTROMETER_SMOOTHING";
    /// <summary>
    /// Quantity value for spectra whose file states none; Pending selects these.
    /// </summary>
    public const string Unknown = "Unknown";
}
