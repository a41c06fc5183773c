using Jalsavo.Sdk.Devices.Microscopes.Business.Discovery;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;

/// <summary>
/// Asynchronous handle to an open camera. Release it with
/// <see cref="IAsyncDisposable.DisposeAsync"/>.
/// </summary>
public interface ICameraSession : IAsyncDisposable
{
    /// <summary>The camera source this session is open on.</summary>
    CameraIdentity Identity { get; }

    /// <summary>The capture format currently in use.</summary>
    CameraFormat ActiveFormat { get; }

    /// <summary>
    /// The capture formats the device exposes.
    /// </summary>
    IReadOnlyList<CameraFormat> SupportedFormats { get; }

    /// <summary>The most recently captured frame, or <c>null</c> if none has arrived yet.</summary>
    CameraFrame? LatestFrame { get; }

    /// <summary>Raised when the camera is lost; the argument describes the reason.</summary>
    event EventHandler<string> CameraLost;

    /// <summary>Raised when the device requests a still capture.</summary>
    event EventHandler StillTriggered;

    /// <summary>
    /// Selects a capture format.
    /// </summary>
    Task SetFormat(int width, int height, string subtype);

    /// <summary>Read-only descriptors for each camera control.</summary>
    IReadOnlyList<CameraControlDescriptor> GetControls();

    /// <summary>
    /// Sets a camera control.
    /// </summary>
    void SetControl(CameraControlSetting setting);

    /// <summary>
    /// Grabs a frame no older than <paramref name="maxAge"/>.
    /// </summary>
    /// <param name="maxAge">Maximum acceptable age of the returned frame.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The grabbed frame.</returns>
    Task<CameraFrame> GrabFrame(TimeSpan maxAge, CancellationToken cancellationToken = default);
}
