/*
 * DeviceException subtype that adds only a type of its own. Each of its five constructors
 * delegates unchanged to the matching base constructor.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors;

public class DeviceScanException : DeviceException
{
    public DeviceScanException(string errorCode, ExceptionCategory category) : base(errorCode, category)
    {
    }

    public DeviceScanException(string errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }
	
    public DeviceScanException(Enum errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }

    /// <summary>
    /// Wraps a caught exception as InnerException. An empty code leaves the message unprefixed.
    /// </summary>
    public DeviceScanException(string errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
	
    public DeviceScanException(Enum errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
}
