/*
 * Defines the string identifiers under which hyperspectral importers store spectra, Lab values,
 * capture settings, region geometry, cube dimensions and images. The constants are grouped as
 * measurement results, device and acquisition settings, and image payloads. AllIds lists the first
 * two groups in declaration order but not the two image identifiers.
 */
namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>Metric IDs used by hyperspectral importers that exist only in DevicePorters.</summary>
public static class HyperspectralMetricIds
{
    public const string Spectrum = "SPECTRUM";
    public const string SpectrumWavelengths = "SPECTRUM_WAVELENGTHS";
    public const string SpectrumDeviation = "HSI_SPECTRUM_STD";
    public const string LabL = "LAB_L";
    public const string LabA = "LAB_A";
    public const string LabB = "LAB_B";
    /// <summary>
    /// The values of Date and Serial follow a different naming pattern from the HSI_ identifiers,
    /// so look them up by these constants rather than by a prefix.
    /// </summary>
    public const string Date = "DT0001";
    public const string Serial = "Str0001";

    public const string Sensor = "HSI_SENSOR";
    public const string Firmware = "HSI_FIRMWARE";
    public const string RecordingMode = "HSI_MODE";
    public const string IntegrationTime = "HSI_INTEGRATION_TIME";
    public const string Region = "HSI_REGION";
    public const string RegionX = "HSI_REGION_X";
    public const string RegionY = "HSI_REGION_Y";
    public const string RegionWidth = "HSI_REGION_WIDTH";
    public const string RegionHeight = "HSI_REGION_HEIGHT";
    public const string Samples = "HSI_SAMPLES";
    public const string Lines = "HSI_LINES";
    public const string Bands = "HSI_BANDS";
    public const string WavelengthMin = "HSI_WAVELENGTH_MIN";
    public const string WavelengthMax = "HSI_WAVELENGTH_MAX";
    public const string ColourConditions = "HSI_COLOUR_CONDITIONS";
    public const string ReflectanceSource = "HSI_REFLECTANCE_SOURCE";

    /// <summary>
    /// Image and PreviewCube are not returned by AllIds, so any caller that walks AllIds will not
    /// see them.
    /// </summary>
    public const string Image = "HSI_IMAGE";
    public const string PreviewCube = "HSI_PREVIEW_CUBE";

    /// <summary>
    /// Yields 24 identifiers, from Spectrum through ReflectanceSource, in the same order as the
    /// declarations above.
    /// </summary>
    public static IEnumerable<string> AllIds() =>
        [
            Spectrum,
            SpectrumWavelengths,
            SpectrumDeviation,
            LabL,
            LabA,
            LabB,
            Date,
            Serial,
            Sensor,
            Firmware,
            RecordingMode,
            IntegrationTime,
            Region,
            RegionX,
            RegionY,
            RegionWidth,
            RegionHeight,
            Samples,
            Lines,
            Bands,
            WavelengthMin,
            WavelengthMax,
            ColourConditions,
            ReflectanceSource,
        ];
}
