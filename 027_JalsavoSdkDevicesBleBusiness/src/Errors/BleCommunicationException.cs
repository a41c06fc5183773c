using Jalsavo.Sdk.Devices.Business.Errors;
namespace Jalsavo.Sdk.Devices.Ble.Business.Errors;
/// <summary>
/// Raised for data-exchange failures on an established Bluetooth link.
/// </summary>
/// <remarks>
/// Used when a read, write or notification operation fails on the GATT client,
/// or when an operation is performed against a device that is lost mid-stream.
/// </remarks>
public class BleCommunicationException : DeviceCommunicationException
{
    /// <summary>
    /// The first argument can be any enum value, so each module can supply its own error codes.
    /// </summary>
    public BleCommunicationException(
        Enum errorCode,
        string message,
        ExceptionCategory category)
        : base(errorCode, message, category)
    {
    }

    /// <summary>
    /// Keeps the original failure as the inner exception for diagnostics while the caller catches
    /// the BLE type.
    /// </summary>
    public BleCommunicationException(
        Enum errorCode,
        string message,
        Exception innerException,
        ExceptionCategory category)
        : base(errorCode, message, innerException, category)
    {
    }
}
