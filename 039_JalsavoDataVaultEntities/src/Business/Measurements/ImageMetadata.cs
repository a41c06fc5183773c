using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Business.Measurements;

/// <summary>
/// Collection of all the metadata properties specific to images.
/// </summary>
public record ImageMetadata
{
    /// <summary>
    /// Metadata related to image region of interest.
    /// </summary>
    public ImageRegionMetadata Region { get; init; } = null!;
    
    /// <summary>
    /// Metadata related to lightsource of original image.
    /// </summary>
    public ImageLightSourceMetadata LightSource { get; init; } = null!;
    
    /// <summary>
    /// Metadata related to image scale.
    /// </summary>
    public ImageScaleMetadata Scale { get; init; } = null!;
    
    /// <summary>
    /// Metadata related to image exposure. Do not confuse with image exposure time,
    /// which is an image color channel (calculated per channel at brightest point).
    /// </summary>
    public ImageExposureMetadata Exposure { get; init; } = null!;
}

/// <summary>
/// Metadata related to image region of interest.
/// </summary>
public record ImageRegionMetadata
{
    /// <summary>
    /// X-coordinate of region of interest, 0 being the top left corner.
    /// </summary>
    public int X { get; init; }

    /// <summary>
    /// Y-coordinate of region of interest, 0 being the top left corner.
    /// </summary>
    public int Y { get; init; }

    /// <summary>
    /// Width of region of interest.
    /// </summary>
    public int Width { get; init; }

    /// <summary>
    /// Height of region of interest.
    /// </summary>
    public int Height { get; init; }

    /// <summary>
    /// Width of image source.
    /// </summary>
    public int SourceWidth { get; init; }

    /// <summary>
    /// Height of image source.
    /// </summary>
    public int SourceHeight { get; init; }
}

/// <summary>
/// Metadata related to lightsource of original image.
/// </summary>
public record ImageLightSourceMetadata
{
    /// <summary>
    /// Lightsource slant in degrees, in playback frame of reference.
    /// </summary>
    public double SlantDegrees { get; init; }

    /// <summary>
    /// Lightsource tilt in degrees, in playback frame of reference.
    /// </summary>
    public double TiltDegrees { get; init; }
}

/// <summary>
/// Metadata related to image exposure. Do not confuse with image exposure time, which is an image color channel (calculated per channel at brightest point).
/// These are camera settings.
/// </summary>
public record ImageExposureMetadata
{
    /// <summary>
    /// Exposure time.
    /// </summary>
    public int Microseconds { get; init; }
}
