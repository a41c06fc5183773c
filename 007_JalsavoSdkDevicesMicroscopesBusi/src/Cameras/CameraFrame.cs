namespace Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;

/// <summary>
/// One captured frame as packed 24-bit BGR pixels, row by row without padding.
/// </summary>
public sealed record CameraFrame
{
    /// <summary>The pixels, <c>Width * Height * 3</c> bytes.</summary>
    public required byte[] Bgr24 { get; init; }

    public required int Width { get; init; }

    public required int Height { get; init; }

    /// <summary>When the camera delivered the frame.</summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>The exposure the frame was taken with, when the camera reports it.</summary>
    public double? ExposureTimeMilliseconds { get; init; }
}
