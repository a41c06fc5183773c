using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesImageStreaming;

/// <summary>
/// Represents an active image stream from a device.
/// </summary>
public class ImageStream
{
    /// <summary>
    /// The device identity.
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>
    /// The source of images being streamed (e.g., "gonio-camera").
    /// </summary>
    public required string SourceKey { get; init; }

    /// <summary>
    /// The device that provides the stream.
    /// </summary>
    public required Device Device { get; init; }

    /// <summary>
    /// Exposure time for captures.
    /// Null if not configured or stream is not yet initialized.
    /// </summary>
    public double? ExposureTimeMilliseconds { get; set; }

    /// <summary>
    /// Scale factor for resizing images.
    /// </summary>
    public double ScaleFactor { get; set; } = 1.0;

    /// <summary>
    /// MIME type for image encoding (e.g., "image/png", "image/jpeg").
    /// </summary>
    public string MimeType { get; set; } = "image/png";

    /// <summary>
    /// Quality for lossy encoding (0.0-1.0, used for JPEG/WebP).
    /// </summary>
    public double Quality { get; set; } = 0.85;

    /// <summary>
    /// Last captured image data (if available).
    /// </summary>
    public byte[]? LastImageData { get; set; }

    /// <summary>
    /// MIME type of the last captured image.
    /// </summary>
    public string? LastImageMimeType { get; set; }

    /// <summary>
    /// Timestamp of the last captured image.
    /// </summary>
    public DateTimeOffset? LastImageTimestamp { get; set; }

    /// <summary>
    /// When the stream was started.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// When the stream was last accessed.
    /// </summary>
    public DateTimeOffset LastAccessedAt { get; set; } = DateTimeOffset.UtcNow;
}
