using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Requests;

/// <summary>
/// Request body for executing a command on a connected device.
/// </summary>
public record ExecuteCommandRequestV1Dto
{
    /// <summary>
    /// The key of the command.
    /// </summary>
    [Required]
    public required string CommandKey { get; init; }

    /// <summary>
    /// Optional command parameters.
    /// </summary>
    public IEnumerable<DeviceOperationParameterV1Dto>? Parameters { get; init; }
}
