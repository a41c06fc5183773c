using Jalsavo.ElementsHub.Business.Entities;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

/// <summary>
/// <see cref="ConnectedDeviceMapper.ToV1Dto(Jalsavo.Sdk.Devices.Business.Entities.ConnectedDevice)"/>
/// </summary>
public record ConnectedDeviceV1Dto : DeviceV1Dto
{
    /// <summary>
    /// The time the device was connected to Elements Hub. In UTC.
    /// </summary>
    public string? ConnectTime { get; init; }
}
