namespace Jalsavo.DataVault.Entities.Business.ImageLab;

/// <summary>
/// Illumination mode during capture. It decides how an image is read, for example
/// whether strength is measured from light or darkness of the substrate.
/// </summary>
public enum ImagingModality
{
    /// <summary>
    /// Unspecified is zero, so an unset modality reads as Unspecified.
    /// </summary>
    Unspecified = 0x00,
    BrightField = 0x01,
    DarkField = 0x02
}
