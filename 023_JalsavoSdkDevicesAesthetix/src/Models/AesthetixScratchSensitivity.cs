/*
 * Ranks scratch sensitivity from Highest to Lowest, with Unknown as the zero default.
 */
namespace Jalsavo.Sdk.Devices.Aesthetix.Models;

public enum AesthetixScratchSensitivity
{
    Unknown,
    Highest,
    High,
    Moderate,
    Low,
    Lowest
}
