/*
 * Common base of the device exception types. Each constructor stores a string error code and an
 * ExceptionCategory, then builds the ApplicationException message from them, prefixing the code
 * when one is given. Enum codes are first turned into strings through
 * ErrorHelpers.ExtractErrorNumber.
 */
using Jalsavo.SeltaVex.Helpers;

namespace Jalsavo.Sdk.Devices.Business.Errors;

public abstract class DeviceException : ApplicationException
{
    public string ErrorCode { get; init; }
    public ExceptionCategory Category { get; init; }

    /// <summary>
    /// With no separate message, the code itself becomes Message.
    /// </summary>
    protected DeviceException(string errorCode, ExceptionCategory category) : base(errorCode)
    {
        ErrorCode = errorCode;
        Category = category;
    }

    /// <summary>
    /// Example: code "E28" and message "Not found" give "E28: Not found", while a null or empty
    /// code gives just "Not found".
    /// </summary>
    protected DeviceException(string errorCode, string message, ExceptionCategory category) 
        : base(string.IsNullOrEmpty(errorCode) ? message : $"{errorCode}: {message}")
    {
        ErrorCode = errorCode;
        Category = category;
    }

    /// <summary>
    /// The enum path always adds the prefix and calls ExtractErrorNumber twice, once for Message
    /// and once for ErrorCode.
    /// </summary>
    protected DeviceException(Enum errorCode, string message, ExceptionCategory category)
        : base($"{ErrorHelpers.ExtractErrorNumber(errorCode)}: {message}")
    {
        ErrorCode = ErrorHelpers.ExtractErrorNumber(errorCode);
        Category = category;
    }

    protected DeviceException(string errorCode, string message, Exception innerException, ExceptionCategory category) 
        : base(string.IsNullOrEmpty(errorCode) ? message : $"{errorCode}: {message}", innerException)
    {
        ErrorCode = errorCode;
        Category = category;
    }
    
    protected DeviceException(Enum errorCode, string message, Exception innerException, ExceptionCategory category) 
        : base($"{ErrorHelpers.ExtractErrorNumber(errorCode)}: {message}", innerException)
    {
        ErrorCode = ErrorHelpers.ExtractErrorNumber(errorCode);
        Category = category;
    }
}
