/*
 * Separate catchable DeviceException type with no fields or logic of its own. All five
 * constructors hand their arguments unchanged to the matching DeviceException constructor.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors;

public class DeviceConnectException : DeviceException
{
    public DeviceConnectException(string errorCode, ExceptionCategory category) : base(errorCode, category)
    {
    }

    /// <summary>
    /// A null or empty code leaves the message as given; otherwise the base turns it into "code:
    /// message".
    /// </summary>
    public DeviceConnectException(string errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }
	
    public DeviceConnectException(Enum errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }

    public DeviceConnectException(string errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
	
    public DeviceConnectException(Enum errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
}
