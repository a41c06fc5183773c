using Jalsavo.Sdk.Devices.Business.Errors;
namespace Jalsavo.Sdk.Devices.Ble.Business.Errors;
/// <summary>
/// Raised when a BLE discovery scan cannot be started or is denied.
/// </summary>
/// <remarks>
/// Used when the platform denies scan access, or no BLE radio is available
/// to perform an active discovery.
/// </remarks>
public class BleScanException : DeviceScanException
{
    /// <summary>
    /// Derives from DeviceScanException, so general scan error handling also covers BLE discovery.
    /// </summary>
    public BleScanException(
        Enum errorCode,
        string message,
        ExceptionCategory category)
        : base(errorCode, message, category)
    {
    }

    /// <summary>
    /// Keeps the platform's original scan failure as the inner exception.
    /// </summary>
    public BleScanException(
        Enum errorCode,
        string message,
        Exception innerException,
        ExceptionCategory category)
        : base(errorCode, message, innerException, category)
    {
    }
}
