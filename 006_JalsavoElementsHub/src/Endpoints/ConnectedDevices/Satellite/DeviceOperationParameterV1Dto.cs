/*
 * Carries one request parameter: a required Key and an untyped Value that ToEntity converts with
 * JsonElementToObjectConverter.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

/// <summary>
/// <see cref="ConnectedDeviceMapper.ToEntity(DeviceOperationParameterV1Dto)"/>
/// </summary>
public record DeviceOperationParameterV1Dto
{
    [Required]
    public required string Key { get; init; }

    public object? Value { get; init; }
}
