using System;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

/// <summary>
/// Calibration state of a connected measurement device.
/// </summary>
public record CalibrationInfoV1Dto
{
    /// <summary>
    /// Key identifying the calibration.
    /// </summary>
    public required string CalibrationKey { get; init; }

    /// <summary>
    /// When the device was last calibrated; <c>null</c> if it could not be
    /// determined.
    /// </summary>
    public DateTimeOffset? LastCalibrationTime { get; init; }

    /// <summary>
    /// Calibration state of the device.
    /// </summary>
    public required CalibrationStatusV1Dto Status { get; init; }

    /// <summary>
    /// The device’s own recommendation, in seconds.
    /// </summary>
    public int? RecommendedIntervalSeconds { get; init; }

    /// <summary>
    /// Nullable like the recommended interval.
    /// </summary>
    public int? OverdueIntervalDaysSeconds { get; init; }
}
