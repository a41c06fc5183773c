/*
 * Failure codes of the BLE layer.
 */
namespace Jalsavo.Sdk.Devices.Ble.Business.Errors;

public enum BleErrorCodes
{
    /// <summary>
    /// Name numbers are labels only; values start at zero in declaration order.
    /// </summary>
    E43BluetoothAdapterUnavailable,
    E44ScanFailedToStart,
    E45ScanFailedToStop,
    E46ConnectFailed,
    E47DisconnectFailed,
    E48GattServiceNotFound,
    E49GattCharacteristicNotFound,
    E50GattReadFailed,
    E51GattWriteFailed,
    E52NotificationSubscribeFailed,
    E53DeviceUnavailable,
}
