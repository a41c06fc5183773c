namespace Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;

/// <summary>
/// The format a session is opened with. Omitted values leave the camera on its default.
/// </summary>
public sealed record CameraSessionOptions
{
    public int? Width { get; init; }

    public int? Height { get; init; }

    public string? Subtype { get; init; }
}
