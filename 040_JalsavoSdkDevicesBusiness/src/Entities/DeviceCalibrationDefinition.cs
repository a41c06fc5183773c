namespace Jalsavo.Sdk.Devices.Business.Entities;

/// <summary>
/// A calibration a device offers, with the intervals after which it is recommended or overdue.
/// </summary>
public record DeviceCalibrationDefinition : DeviceCommandDefinition
{
    public TimeSpan? RecommendedInterval { get; init; }
    public TimeSpan? OverdueInterval { get; init; }
}
