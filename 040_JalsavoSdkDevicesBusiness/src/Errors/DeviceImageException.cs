/*
 * DeviceException subtype with no state of its own. Every constructor passes straight through to
 * the corresponding base constructor.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors;

public class DeviceImageException : DeviceException
{
    public DeviceImageException(string errorCode, ExceptionCategory category) : base(errorCode, category)
    {
    }

    public DeviceImageException(string errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }
	
    public DeviceImageException(Enum errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }

    public DeviceImageException(string errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
	
    /// <summary>
    /// Keeps the caught exception as InnerException so its details survive. The category still
    /// defaults to Unknown.
    /// </summary>
    public DeviceImageException(Enum errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
}
