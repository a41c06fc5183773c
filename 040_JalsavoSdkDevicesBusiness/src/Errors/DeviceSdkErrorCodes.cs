/*
 * Error codes of the device SDK. The members have no explicit values, so each takes its position,
 * starting at 0.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors
{
    public enum DeviceSdkErrorCodes
    {
        /// <summary>
        /// Inserting or reordering members shifts the numbers of all the members after that point.
        /// </summary>
        E6UnableToConnectDeviceNotAvailable,
        E7UnableToCreateDeviceClassNotRegistered,
        E9ConnectingToAvailableDeviceForbidden,
        E10DisconnectCancelledDeviceNotAvailable,
        E11OperationNotAllowedForAvailableDevice,
        E12UnableToCreateDeviceScannerClassNotRegistered,
        E13UnableToStartMultipleScans,
        E37ImageStreamNotFound,
        E71ScanStartFailed,
        E03UnableToStartScan,
        NoActiveConnection,
        UnknownDevice,
        BILT_DeviceNotFound,
        ConnectException,
    }
}
