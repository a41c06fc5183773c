namespace Jalsavo.AppearanceElements.Porters.Devices.Envi;

/// <summary>
/// Spectral cube read line by line, shared by the spectral image readers.
/// </summary>
public interface ISpectralCube
{
    /// <summary>
    /// Image columns (width).
    /// </summary>
    int Samples { get; }

    /// <summary>
    /// Image rows (height).
    /// </summary>
    int Lines { get; }

    /// <summary>
    /// Number of spectral bands.
    /// </summary>
    int Bands { get; }

    /// <summary>
    /// Wavelength (nm) of each band.
    /// </summary>
    double[] Wavelengths { get; }

    /// <summary>
    /// Fills <paramref name="target"/> with the spectra of image row <paramref name="y"/>.
    /// </summary>
    void ReadLine(int y, float[] target);
}
