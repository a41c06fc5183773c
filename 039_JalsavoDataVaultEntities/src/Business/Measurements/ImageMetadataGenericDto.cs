using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Collection of all the metadata properties specific to images.
/// </summary>
public record ImageMetadataGenericDto
{
    /// <summary>
    /// Metadata related to image region of interest.
    /// </summary>
    [JsonProperty("region")]
    public ImageRegionMetadataGenericDto Region { get; init; } = null!;

    /// <summary>
    /// Metadata related to lightsource of original image.
    /// </summary>
    [JsonProperty("lightSource")]
    public ImageLightSourceMetadataGenericDto LightSource { get; init; } = null!;

    /// <summary>
    /// Metadata related to image scale.
    /// </summary>
    [JsonProperty("scale")]
    public ImageScaleMetadataGenericDto Scale { get; init; } = null!;

    /// <summary>
    /// Metadata related to image exposure. Do not confuse with image exposure time,
    /// which is an image color channel (calculated per channel at brightest point).
    /// </summary>
    [JsonProperty("exposure")]
    public ImageExposureMetadataGenericDto Exposure { get; init; } = null!;
}

/// <summary>
/// Metadata related to lightsource of original image.
/// </summary>
public record ImageLightSourceMetadataGenericDto
{
    /// <summary>
    /// Lightsource slant in degrees, in playback frame of reference.
    /// </summary>
    [JsonProperty("slantDegrees")]
    public double SlantDegrees { get; init; }

    /// <summary>
    /// Lightsource tilt in degrees, in playback frame of reference.
    /// </summary>
    [JsonProperty("tiltDegrees")]
    public double TiltDegrees { get; init; }
}

/// <summary>
/// Metadata related to image exposure. Do not confuse with image exposure time, which is an image color channel (calculated per channel at brightest point).
/// These are camera settings.
/// </summary>
public record ImageExposureMetadataGenericDto
{
    /// <summary>
    /// Exposure time.
    /// </summary>
    [JsonProperty("microseconds")]
    public int Microseconds { get; init; }
}
