using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Requests;

/// <summary>
/// Request body for connecting an available device.
/// </summary>
public record ConnectDeviceRequestV1Dto
{
    /// <summary>
    /// The identifier of the available device to connect.
    /// </summary>
    [Required]
    public required string DeviceIdentifier { get; init; }

    /// <summary>
    /// Optional connection parameters.
    /// </summary>
    public IEnumerable<DeviceOperationParameterV1Dto>? Parameters { get; init; }
}
