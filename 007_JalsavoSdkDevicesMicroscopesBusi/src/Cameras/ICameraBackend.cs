using Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;

/// <summary>
/// Enumerates and opens capture sources.
/// </summary>
public interface ICameraBackend
{
    /// <summary>
    /// Lists the available camera sources.
    /// </summary>
    /// <returns>The eligible camera sources.</returns>
    Task<IReadOnlyList<CameraIdentity>> EnumerateCameras();

    /// <summary>Opens a camera source and starts frame capture.</summary>
    /// <param name="identity">The source to open, as returned by <see cref="EnumerateCameras"/>.</param>
    /// <param name="options">Format and buffering settings.</param>
    /// <returns>The open session.</returns>
    Task<ICameraSession> OpenCamera(CameraIdentity identity, CameraSessionOptions options);

    /// <summary>Raised when a camera source appears (plugged in).</summary>
    event EventHandler<CameraIdentity> CameraArrived;

    /// <summary>Raised when a camera source disappears; the argument is the removed source's id.</summary>
    event EventHandler<string> CameraRemoved;

    /// <summary>Starts watching for camera arrivals and removals.</summary>
    void StartWatching();

    /// <summary>Stops watching for camera arrivals and removals.</summary>
    void StopWatching();
}
