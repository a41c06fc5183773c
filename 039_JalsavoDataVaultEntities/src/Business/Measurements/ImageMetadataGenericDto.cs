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
/// Metadata related to image region of interest.
/// </summary>
/// <param name="X">X-coordinate of region of interest, 0 being the top left corner.</param>
/// <param name="Y">Y-coordinate of region of interest, 0 being the top left corner.</param>
/// <param name="Width">Width of region of interest.</param>
/// <param name="Height">Height of region of interest.</param>
/// <param name="SourceWidth">Width of image source.</param>
/// <param name="SourceHeight">Height of image source.</param>
public record ImageRegionMetadataGenericDto(
    [property: JsonProperty("x")] int X,
    [property: JsonProperty("y")] int Y,
    [property: JsonProperty("width")] int Width,
    [property: JsonProperty("height")] int Height,
    [property: JsonProperty("sourceWidth")] int SourceWidth,
    [property: JsonProperty("sourceHeight")] int SourceHeight);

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
/// Metadata related to image scale.
/// </summary>
/// <param name="PixelsPerMillimeter">how many pixels are one millimeter.</param>
/// <param name="MillimetersPerPixel">how many millimeters are one pixel.</param>
public record ImageScaleMetadataGenericDto(
    [property: JsonProperty("pixelsPerMillimeter")] double PixelsPerMillimeter,
    [property: JsonProperty("millimetersPerPixel")] double MillimetersPerPixel);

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
