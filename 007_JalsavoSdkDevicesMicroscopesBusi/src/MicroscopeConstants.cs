namespace Jalsavo.Sdk.Devices.Microscopes.Business;

/// <summary>
/// Timing shared by the microscope device and its camera sessions.
/// </summary>
public static class MicroscopeConstants
{
    /// <summary>How long a grab waits for a frame before the camera counts as delivering none.</summary>
    public static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(5);
}
