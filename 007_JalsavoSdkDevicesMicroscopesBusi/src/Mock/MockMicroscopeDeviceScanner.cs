using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Microscopes.Business.Cameras;

namespace Jalsavo.Sdk.Devices.Microscopes.Business.Mock;

/// <summary>
/// Discovers the simulated microscope only, allowing tests and offline development to exercise the device pipeline without hardware.
/// </summary>
public sealed class MockMicroscopeDeviceScanner(ILifecycle lifecycle) : MicroscopeDeviceScanner(lifecycle)
{
    /// <summary>
    /// Discovery runs against the simulated backend instead of real cameras.
    /// </summary>
    protected override ICameraBackend CreateBackend()
    {
        return new MockCameraBackend();
    }

    #region Properties

    protected override string DeviceClassName => "microscope-uvc-mock";

    /// <summary>
    /// Accepts the simulated camera even though it has no catalogue entry.
    /// </summary>
    protected override bool RequireCatalogueEntry => false;

    #endregion
}
