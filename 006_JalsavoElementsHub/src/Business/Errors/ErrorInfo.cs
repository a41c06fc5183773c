using System.Diagnostics;

using Jalsavo.SeltaVex.Helpers;

namespace Jalsavo.ElementsHub.Business.Errors
{
    /// <summary>
    /// Provide error details when some condition is met
    /// </summary>
    public record ErrorInfo
    {
        /// <summary>
        /// HTTP status code
        /// </summary>
        public required int HttpStatusCode { get; init; }

        /// <summary>
        /// The code for the error encountered
        /// </summary>
        public required string ErrorCode { get; init; }

        /// <summary>
        /// A link to the error details (generated from the code)
        /// </summary>
        public string? ErrorUrl
        {
            // Derived on every read and not settable; an empty ErrorCode gives null instead of a
            // bare base link.
            get => !string.IsNullOrEmpty(ErrorCode)
                ? "https://id.errordocs.example/" + ErrorCode
                : null;
        }

        /// <summary>
        /// A human-readable error message.
        /// </summary>
        public required string Message { get; init; }

        /// <summary>
        /// The full exception type name for reconstruction
        /// </summary>
        public string? ExceptionType { get; init; }

        /// <summary>
        /// The original stack trace for debugging where it occured
        /// </summary>
        public string? StackTrace { get; init; }

        /// <summary>
        /// Inner error details for nested exceptions
        /// </summary>
        public ErrorInfo? InnerError { get; init; }

        /// <summary>
        /// Additional details about the error
        /// </summary>
        public Dictionary<string, object>? Details { get; init; }

    }
}
