using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>A trigger resolved (and its preset expanded) but not yet started.</summary>
public sealed record ResolvedMeasurementRequest(
    DeviceCommandDefinition Trigger,
    IReadOnlyList<DeviceOperationParameter> Parameters);
