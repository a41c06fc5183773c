using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Requests;

/// <summary>
/// Request body for executing a calibration on a connected device.
/// </summary>
public record ExecuteCalibrationRequestV1Dto
{
    /// <summary>
    /// The key of the calibration.
    /// </summary>
    [Required]
    public required string CalibrationKey { get; init; }

    /// <summary>
    /// Optional calibration parameters.
    /// </summary>
    public IEnumerable<DeviceOperationParameterV1Dto>? Parameters { get; init; }
}
