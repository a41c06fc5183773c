using Jalsavo.Sdk.Devices.Business.Entities;
using System.Collections.Generic;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

/// <summary>
/// <see cref="DeviceCalibrationEndpoints.GetDeviceCalibrationStatusV1(System.Security.Claims.ClaimsPrincipal, string, System.Threading.CancellationToken)"/>
/// </summary>
/// <param name="DeviceId">The ID of the (connected) device.</param>
/// <param name="DeviceSerialNumber">The device (body) serial number.</param> 
/// <param name="Calibrations">List of all available calibrations and its status.</param>
public record CalibrationStatusResponseV1Dto
{
    /// <summary>
    /// The ID of the (connected) device.
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>
    /// The device (body) serial number.
    /// </summary>
    public required string DeviceSerialNumber { get; init; }

    /// <summary>
    /// List of all available calibrations and its status.
    /// </summary>
    public required List<CalibrationInfoV1Dto> Calibrations { get; init; }
}
