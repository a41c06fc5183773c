using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace Jalsavo.ElementsHub.Business.Errors
{
    /// <summary>
    /// Helper class for creating standardized error responses with HTTP status codes.
    /// </summary>
    public static class ErrorResponseHelper
    {
        /// <summary>
        /// Creates a standard error response with the specified HTTP status code, error code, and message.
        /// </summary>
        /// <param name="httpStatusCode">The HTTP status code to return.</param>
        /// <param name="errorCode">The application-specific error code.</param>
        /// <param name="message">The human-readable error message.</param>
        /// <param name="details">Optional additional error details.</param>
        /// <returns>An ErrorInfo object containing the error details.</returns>
        public static ErrorInfo CreateError(
            HttpStatusCode httpStatusCode,
            string errorCode,
            object? message,
            Dictionary<string, object>? details = null)
        {
            // An ErrorInfo passed as the message is returned unchanged, and the status code, error
            // code and details arguments are then ignored.
            if (message is ErrorInfo commandError)
            {
                return commandError;
            }
            else
            {
                return new ErrorInfo
                {
                    HttpStatusCode = (int)httpStatusCode,
                    ErrorCode = errorCode,
                    Message = message?.ToString() ?? "",
                    ExceptionType = null,  // Not available for command errors
                    StackTrace = null,     // No exception involved
                    InnerError = null,     // No nested exceptions
                    Details = details
                };
            }
        }

        /// <summary>
        /// Creates an ObjectResult containing a standardized error response with HTTP status code practice.
        /// </summary>
        /// <param name="exception">The exception that occurred.</param>
        /// <returns>An ObjectResult with appropriate HTTP status code and error information.</returns>
        public static ObjectResult CreateErrorResponse(Exception exception)
        {
            // The ObjectResult status and the status inside the body come from the same
            // extraction, so they always agree.
            var errorInfo = CreateErrorFromException(exception);
            var result = new ObjectResult(errorInfo)
            {
                StatusCode = errorInfo.HttpStatusCode
            };

            return result;
        }

        /// <summary>
        /// Creates an ErrorInfo object from an exception with HTTP status code practice.
        /// </summary>
        /// <param name="exception">The exception to process.</param>
        /// <returns>An ErrorInfo object containing error details.</returns>
        private static ErrorInfo CreateErrorFromException(Exception exception)
        {
            var httpStatusCode = ExtractHttpStatusCode(exception);
            return CreateErrorFromException(exception, (int)httpStatusCode);
        }

        /// <summary>
        /// Creates an ErrorInfo object from an exception with HTTP status code practice.
        /// </summary>
        /// <param name="exception">The exception to process.</param>
        /// <param name="httpStatusCode">The HTTP status code to report.</param>
        /// <returns>An ErrorInfo object containing error details.</returns>
        public static ErrorInfo CreateErrorFromException(Exception exception, int httpStatusCode)
        {
            // Inner exceptions are converted recursively with status 0, so only the outermost
            // error carries a real HTTP status. StackTrace is always null, so stack traces never
            // reach clients.
            var error = new ErrorInfo
            {
                HttpStatusCode = httpStatusCode,
                ErrorCode = ExtractErrorCode(exception),
                Message = ExtractMessage(exception),
                ExceptionType = exception.GetType().Name,
                StackTrace = null,
                InnerError = exception.InnerException != null ? CreateErrorFromException(exception.InnerException, 0) : null,
                Details = ExtractDetails(exception)
            };

            return error;
        }

        /// <summary>
        /// Extracts the appropriate HTTP status code from an exception.
        /// </summary>
        /// <param name="exception">The exception to process.</param>
        /// <returns>The appropriate HTTP status code.</returns>
        public static HttpStatusCode ExtractHttpStatusCode(Exception exception)
        {
            // Anything that is not a DeviceException, framework exceptions included, maps to 500.
            if (exception is not Sdk.Devices.Business.Errors.DeviceException deviceException)
            {
                return HttpStatusCode.InternalServerError;
            }

            // FailedPrecondition maps to 424 Failed Dependency, InvalidState maps to 400, and
            // Aborted shares 503 with Unavailable. Any category not listed here falls back to 500.
            return deviceException.Category switch
            {
                Sdk.Devices.Business.Errors.ExceptionCategory.InvalidArgument or
                Sdk.Devices.Business.Errors.ExceptionCategory.InvalidState => HttpStatusCode.BadRequest,
                Sdk.Devices.Business.Errors.ExceptionCategory.NotFound => HttpStatusCode.NotFound,
                Sdk.Devices.Business.Errors.ExceptionCategory.PermissionDenied => HttpStatusCode.Forbidden,
                Sdk.Devices.Business.Errors.ExceptionCategory.FailedPrecondition => HttpStatusCode.FailedDependency,
                Sdk.Devices.Business.Errors.ExceptionCategory.Unavailable => HttpStatusCode.ServiceUnavailable,
                Sdk.Devices.Business.Errors.ExceptionCategory.Internal => HttpStatusCode.InternalServerError,
                Sdk.Devices.Business.Errors.ExceptionCategory.Timeout => HttpStatusCode.GatewayTimeout,
                Sdk.Devices.Business.Errors.ExceptionCategory.Aborted => HttpStatusCode.ServiceUnavailable,
                _ => HttpStatusCode.InternalServerError
            };
        }

        private static string ExtractErrorCode(Exception exception)
        {
            if (exception is Sdk.Devices.Business.Errors.DeviceException deviceException)
            {
                return deviceException.ErrorCode;
            }

            // Check for error codes stored in exception data
            if (exception.Data.Contains("ErrorCode"))
            {
                // A stored null value falls back to the same empty-error-code number as a missing
                // key.
                return exception.Data["ErrorCode"]?.ToString() ?? Jalsavo.SeltaVex.Helpers.ErrorHelpers.ExtractErrorNumber(ErrorCodes.E30EmptyErrorCode);
            }

            return Jalsavo.SeltaVex.Helpers.ErrorHelpers.ExtractErrorNumber(ErrorCodes.E30EmptyErrorCode);
        }

        private static string ExtractMessage(Exception exception)
        {
            if (exception is Sdk.Devices.Business.Errors.DeviceException deviceException)
            {
                var message = exception.Message;
                var prefix = deviceException.ErrorCode + ": ";
                // The code is reported separately, so a leading "<ErrorCode>: " is removed from
                // the message. For example, code "ABC" with message "ABC: Port closed" gives "Port
                // closed".
                if (message.StartsWith(prefix))
                {
                    return message[prefix.Length..];
                }

                return message;
            }

            return exception.Message;
        }

        private static Dictionary<string, object>? ExtractDetails(Exception exception)
        {
            if (exception.Data.Count == 0)
            {
                return null;
            }

            var details = new Dictionary<string, object>();
            foreach (var key in exception.Data.Keys)
            {
                // "ErrorCode" is skipped because it already fills ErrorCode. When it is the only
                // entry, the method returns null and the JSON omits details.
                if (key.ToString() != "ErrorCode")
                {
                    // Keys whose ToString is null are stored under "", so a later key of that kind
                    // overwrites an earlier one.
                    details[key.ToString() ?? ""] = exception.Data[key];
                }
            }

            return details.Count > 0 ? details : null;
        }
    }
}
