namespace Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;

/// <summary>
/// One capture format a camera offers.
/// </summary>
public sealed record CameraFormat
{
    /// <summary>The image width, in pixels.</summary>
    public int Width { get; init; }

    /// <summary>The image height, in pixels.</summary>
    public int Height { get; init; }

    /// <summary>The media subtype, e.g. <c>MJPG</c> or <c>NV12</c>.</summary>
    public string Subtype { get; init; } = string.Empty;

    /// <summary>The frame rate, in frames per second.</summary>
    public double FrameRate { get; init; }

    /// <summary>For example <c>1920x1080 MJPG @ 30 fps</c>.</summary>
    public override string ToString() => $"{Width}x{Height} {Subtype} @ {FrameRate:0.##} fps";
}
