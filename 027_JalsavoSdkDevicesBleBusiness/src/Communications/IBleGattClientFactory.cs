/*
 * Creates a GATT client for the device behind a scan advertisement.
 */
using Jalsavo.Sdk.Devices.Ble.Business.Entities;

namespace Jalsavo.Sdk.Devices.Ble.Business.Communications;

public interface IBleGattClientFactory
{
    IBleGattClient Create(BleAdvertisement advertisement);
}
