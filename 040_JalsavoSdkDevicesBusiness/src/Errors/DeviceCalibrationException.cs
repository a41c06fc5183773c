/*
 * Exception type that DevicesCalibrationService throws when a requested calibration key is not
 * among the device's calibrations. It adds no state: each constructor passes its arguments
 * unchanged to the matching DeviceException constructor, which builds the message and sets
 * ErrorCode and Category.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors;

public class DeviceCalibrationException : DeviceException
{
    /// <summary>
    /// Only this overload requires a category, and it uses the code itself as the message. Every
    /// other overload falls back to ExceptionCategory.Unknown.
    /// </summary>
    public DeviceCalibrationException(string errorCode, ExceptionCategory category) : base(errorCode, category)
    {
    }

    public DeviceCalibrationException(string errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }
	
    public DeviceCalibrationException(Enum errorCode, string message, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, category)
    {
    }

    public DeviceCalibrationException(string errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
	
    public DeviceCalibrationException(Enum errorCode, string message, Exception innerException, ExceptionCategory category = ExceptionCategory.Unknown) : base(errorCode, message, innerException, category)
    {
    }
}
