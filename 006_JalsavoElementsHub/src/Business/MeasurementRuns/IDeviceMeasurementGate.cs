/*
 * Declares a cancellable async entry into a gate for a device; the returned handle is disposed to
 * leave it.
 */
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>Interface of <see cref="DeviceMeasurementGate"/>.</summary>
public interface IDeviceMeasurementGate
{
    Task<IDisposable> Enter(Device device, CancellationToken cancellationToken);
}
