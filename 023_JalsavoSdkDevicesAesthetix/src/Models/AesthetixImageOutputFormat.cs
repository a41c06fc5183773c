namespace Jalsavo.Sdk.Devices.Aesthetix.Models;

/// <summary>
/// Controls which image bytes are placed in a measurement's image components on conversion.
/// </summary>
/// <remarks><para>
/// The chosen format is fully self-describing: every stored image carries a
/// <see cref="Jalsavo.DataVault.Entities.Business.Measurements.FileReferenceData.MimeType"/> that says how to decode it:
/// <list type="bullet">
/// <item><see cref="Png"/> → <c>image/png</c></item>
/// <item><see cref="Jpeg"/> → <c>image/jpeg</c></item>
/// <item><see cref="Raw"/> → <c>image/x-raw</c> (raw sensor data)</item>
/// </list>
/// </para></remarks>
public enum AesthetixImageOutputFormat
{
    /// <summary>Full-size, lossless PNG. This is the image format that the kernel provides files in</summary>
    Png,

    /// <summary>Auto-cropped JPEG. Falls back to <see cref="Png" /> per image if JPEG bytes are unavailable.</summary>
    Jpeg,

    /// <summary>
    /// Uncropped, as-captured sensor data/header (with the kernel's log <c>exposure_time</c> recorded in metadata).
    /// Falls back to <see cref="Png" /> per image if raw bytes are unavailable.
    /// </summary>
    Raw
}
