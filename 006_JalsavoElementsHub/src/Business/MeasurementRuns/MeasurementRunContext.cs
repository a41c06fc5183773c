using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCommands;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>Everything one measurement run needs, and nothing else - see <see cref="IMeasurementRunStep"/>.</summary>
public sealed record MeasurementRunContext
(
    IDevicesCommandsService Commands,
    IDeviceMeasurementGate Gate,
    IMeasurementRunRecovery Recovery,
    IReadOnlyList<DeviceOperationParameter> Requested,
    TimeProvider Time,
    long MinimumFreeBytes,
    TimeSpan ReadingTimeout
);

/// <summary>Raised when a measurement run exceeded its timeout: the device does not answer.</summary>
public sealed class MeasurementRunReadingTimeoutException(TimeSpan timeout) : Exception($"The reading took longer than {timeout.TotalSeconds:0.#} s; the device does not answer.");
