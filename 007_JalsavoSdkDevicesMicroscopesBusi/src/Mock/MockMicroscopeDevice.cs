using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Mock;

/// <summary>
/// A fully simulated USB microscope for tests and offline development. It renders a synthetic
/// checkerboard crossed by a traversing line and offers exposure, gain and white-balance controls.
/// </summary>
public sealed class MockMicroscopeDevice(ILifecycle lifecycle) : MicroscopeDevice(lifecycle)
{
    /// <summary>
    /// Uses the simulated backend, so no hardware is needed.
    /// </summary>
    protected override ICameraBackend CreateBackend()
    {
        return new MockCameraBackend();
    }

    #region Properties

    /// <summary>
    /// Shares its class name with MockMicroscopeDeviceScanner.
    /// </summary>
    protected override string DeviceClassName => "microscope-uvc-mock";

    #endregion
}
