using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

/// <param name="CalibrationKey">The key of the calibration.</param>
/// <param name="Success">Whether the calibration was successful.</param>
/// <param name="Details">Calibration output details.</param>
public record ExecuteCalibrationResponseV1Dto
{
    public required string CalibrationKey { get; init; }

    public required bool Success { get; init; }

    /// <summary>
    /// Optional and may be null, so clients must not assume an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, object>? Details { get; init; }
}
