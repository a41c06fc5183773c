/*
 * Distinct DeviceException type that callers can catch separately. Its constructors forward every
 * argument unchanged, so message formatting follows DeviceException.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors;

public class DeviceMeasureException : DeviceException
{
    public DeviceMeasureException(string errorCode, ExceptionCategory category) : base(errorCode, category)
    {
    }

    public DeviceMeasureException(string errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }
	
    /// <summary>
    /// ErrorCode becomes whatever ErrorHelpers.ExtractErrorNumber returns for this enum, and the
    /// message is prefixed with it.
    /// </summary>
    public DeviceMeasureException(Enum errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }

    public DeviceMeasureException(string errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
	
    public DeviceMeasureException(Enum errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
}
