/*
 * A DeviceException subtype that callers can catch on its own. It adds no state, and each
 * constructor forwards straight to the matching base constructor, which formats the message and
 * fills ErrorCode and Category.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors;

public class DeviceCommunicationException : DeviceException
{
    /// <summary>
    /// The code doubles as the message here. The other overloads default the category to Unknown
    /// when none is passed.
    /// </summary>
    public DeviceCommunicationException(string errorCode, ExceptionCategory category) : base(errorCode, category)
    {
    }

    public DeviceCommunicationException(string errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }
	
    public DeviceCommunicationException(Enum errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }

    public DeviceCommunicationException(string errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
	
    public DeviceCommunicationException(Enum errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
}
