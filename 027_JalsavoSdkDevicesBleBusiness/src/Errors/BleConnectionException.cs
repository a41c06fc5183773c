using Jalsavo.Sdk.Devices.Business.Errors;
namespace Jalsavo.Sdk.Devices.Ble.Business.Errors;
/// <summary>
/// Raised when a BLE GATT link cannot be established or released.
/// </summary>
/// <remarks>
/// Used when a connect attempt fails or times out, a service/characteristic
/// cannot be discovered, or the GATT session drops unexpectedly.
/// </remarks>
public class BleConnectionException : DeviceConnectException
{
    /// <summary>
    /// Derives from DeviceConnectException, so callers that catch the general connect error also
    /// catch BLE link failures.
    /// </summary>
    public BleConnectionException(
        Enum errorCode,
        string message,
        ExceptionCategory category)
        : base(errorCode, message, category)
    {
    }

    /// <summary>
    /// Connect and Disconnect use this form to wrap platform errors with Hardware as the category.
    /// </summary>
    public BleConnectionException(
        Enum errorCode,
        string message,
        Exception innerException,
        ExceptionCategory category)
        : base(errorCode, message, innerException, category)
    {
    }
}
