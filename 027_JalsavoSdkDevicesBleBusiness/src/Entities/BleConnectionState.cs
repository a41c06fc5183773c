/*
 * Two settled connection states and the two transitions between them.
 */
namespace Jalsavo.Sdk.Devices.Ble.Business.Entities;

public enum BleConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
}
