namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// Interleave order of ENVI image data.
/// </summary>
public enum EnviInterleave
{
    /// <summary>
    /// Bsq stores whole bands one after another; Bil interleaves bands per line; Bip per pixel.
    /// </summary>
    Bsq = 0,
    Bil = 1,
    Bip = 2
}
