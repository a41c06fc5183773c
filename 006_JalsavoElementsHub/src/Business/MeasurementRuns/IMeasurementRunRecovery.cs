/*
 * Declares regaining a device and its resolved measurement request from a run status and the
 * requested parameters, honouring a cancellation token, and releasing a device by its identifier.
 */
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>Interface of <see cref="MeasurementRunRecovery"/>.</summary>
public interface IMeasurementRunRecovery
{
    Task<(Device Device, ResolvedMeasurementRequest Request)> Reacquire(MeasurementRunStatus status, IReadOnlyList<DeviceOperationParameter> requested, CancellationToken cancellationToken);

    Task Release(string deviceIdentifier);
}
