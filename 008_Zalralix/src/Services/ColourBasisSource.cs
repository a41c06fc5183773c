namespace Zalralix.Services;

/// <summary>
/// Where a measurement's colour values came from.
/// </summary>
public enum ColourBasisSource
{
    /// <summary>
    /// Origin not recorded.
    /// </summary>
    Unknown,
    ComputedFromSpectrum,
    ReadFromFile,
    ReportedByInstrument
}
