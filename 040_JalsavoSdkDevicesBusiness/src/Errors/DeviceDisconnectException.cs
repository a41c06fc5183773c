/*
 * DeviceException subtype that only adds a distinct type to catch. Each constructor forwards code,
 * message, optional inner exception and category to the base unchanged.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors;

public class DeviceDisconnectException : DeviceException
{
    public DeviceDisconnectException(string errorCode, ExceptionCategory category) : base(errorCode, category)
    {
    }

    public DeviceDisconnectException(string errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }
	
    /// <summary>
    /// The base converts the enum through ErrorHelpers.ExtractErrorNumber, and ErrorCode holds the
    /// string it returns.
    /// </summary>
    public DeviceDisconnectException(Enum errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }

    public DeviceDisconnectException(string errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
	
    public DeviceDisconnectException(Enum errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
}
