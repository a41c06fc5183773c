namespace Jalsavo.Sdk.Devices.Business.Errors
{
    /// <summary>
    /// Zero is Unknown, so a default value means the category was never set.
    /// </summary>
    public enum ExceptionCategory
    {
        Unknown = 0,
        InvalidRequestData = 1,
        InvalidRequest = 2,
        NotAvailable = 3,
        NotAllowed = 4,
        DependencyNotMet = 5,
        ApplicationDependenciesNotMet = 6,
        HardwareError = 7,
        Timeout = 8,
        ServiceUnavailable = 9
    }
}
