using Jalsavo.Sdk.Devices.Business.Entities;
namespace Jalsavo.Sdk.Devices.Ble.Business.Entities;
/// <summary>
/// An unconnected BLE peripheral surfaced by discovery.
/// </summary>
/// <remarks>
/// <see cref="DeviceFactory.GetAvailableDevices"/> exposes the discovered
/// advertising peripherals as these entities. Building directly on
/// <see cref="AvailableDevice"/>, the entity carries no transport-side
/// infrastructure — the concrete connected device later created from it owns
/// its own GATT client lifecycle.
/// </remarks>
public class BleAvailableDevice : AvailableDevice
{
    /// <summary>The advertisement data captured during discovery.</summary>
    public required BleAdvertisement Advertisement { get; init; }
    /// <summary>Received signal strength in dBm at discovery time.</summary>
    public int Rssi => Advertisement.Rssi;
}
