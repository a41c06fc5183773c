/*
 * Exception categories: twelve distinct values from 0 to 11, followed by many alias names that
 * each share one of those values.
 */
namespace Jalsavo.Sdk.Devices.Business.Errors
{
    public enum ExceptionCategory
    {
        /// <summary>
        /// Unknown is 0, so default(ExceptionCategory) compares equal to it, and so do the aliases
        /// Operation and Warning.
        /// </summary>
        Unknown = 0,
        InvalidRequestData = 1,
        InvalidRequest = 2,
        NotAvailable = 3,
        NotAllowed = 4,
        DependencyNotMet = 5,
        ApplicationDependenciesNotMet = 6,
        HardwareError = 7,
        Timeout = 8,
        ServiceUnavailable = 9,
        Internal = 10,
        Aborted = 11,

        // Names the drivers and the hub use, joined to the category they mean.
        InvalidArgument = InvalidRequestData,
        /// <summary>
        /// An alias is the same value, not a new one. ExceptionCategory.InvalidData ==
        /// ExceptionCategory.InvalidRequestData is true, and a switch cannot list both as separate
        /// cases.
        /// </summary>
        InvalidData = InvalidRequestData,
        Validation = InvalidRequestData,
        ValidationFailure = InvalidRequestData,
        BadRequest = InvalidRequest,
        InvalidState = InvalidRequest,
        InvalidOperation = InvalidRequest,
        State = InvalidRequest,
        UserError = InvalidRequest,
        NotFound = NotAvailable,
        NotConnected = NotAvailable,
        PermissionDenied = NotAllowed,
        NotSupported = NotAllowed,
        Capability = NotAllowed,
        Licensing = NotAllowed,
        FailedPrecondition = DependencyNotMet,
        Setup = DependencyNotMet,
        Configuration = DependencyNotMet,
        /// <summary>
        /// Fourteen aliases, from Hardware through InvalidResponse, all equal HardwareError (7).
        /// Converting 7 back to text gives one of the names that share it, and which one is not
        /// fixed.
        /// </summary>
        Hardware = HardwareError,
        Device = HardwareError,
        Instrument = HardwareError,
        Calibration = HardwareError,
        CalibrationFailure = HardwareError,
        InitialisationError = HardwareError,
        Fatal = HardwareError,
        SystemFailure = HardwareError,
        Communication = HardwareError,
        Connection = HardwareError,
        Connectivity = HardwareError,
        Protocol = HardwareError,
        Read = HardwareError,
        InvalidResponse = HardwareError,
        /// <summary>
        /// Time has the same value as Timeout, which is 8.
        /// </summary>
        Time = Timeout,
        Unavailable = ServiceUnavailable,
        Busy = ServiceUnavailable,
        Service = ServiceUnavailable,
        BackEnd = ServiceUnavailable,
        Operation = Unknown,
        Warning = Unknown
    }
}
