using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jalsavo.ElementsHub.Business.Errors
{
    /// <summary>
    /// Middleware that handles all unhandled exceptions and returns standardized JSON error responses.
    /// </summary>
    public class GlobalExceptionHandlerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<GlobalExceptionHandlerMiddleware> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="GlobalExceptionHandlerMiddleware"/> class.
        /// </summary>
        /// <param name="next">The next middleware in the request pipeline.</param>
        /// <param name="logger">The logger instance.</param>
        public GlobalExceptionHandlerMiddleware(RequestDelegate next, ILogger<GlobalExceptionHandlerMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        /// <summary>
        /// Invokes the middleware to handle the HTTP context.
        /// Catches any unhandled exceptions and returns a standardized error response.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch (Exception exception)
            {
                // The full exception, including its stack trace, goes to the log here because the
                // JSON body never carries a stack trace.
                _logger.LogError(exception, "An unhandled exception occurred while processing the request.");
                await HandleExceptionAsync(context, exception);
            }
        }

        /// <summary>
        /// Handles the exception by creating an error response and writing it to the HTTP response.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        /// <param name="exception">The exception to handle.</param>
        private async Task HandleExceptionAsync(HttpContext context, Exception exception)
        {
            var response = context.Response;
            // Once headers are sent, the status code and content type can no longer be changed.
            // Aborting leaves the client with a cut-off response rather than a partial body
            // followed by error JSON.
            if (response.HasStarted)
            {
                _logger.LogWarning("The response has already started; aborting the connection instead of writing an error response.");
                context.Abort();
                return;
            }

            response.ContentType = "application/json";

            // Determine HTTP status code
            var httpStatusCode = ErrorResponseHelper.ExtractHttpStatusCode(exception);
            // The status is set first and then passed into the error, so the body's httpStatusCode
            // matches the response. For example, a Timeout device exception gives 504 in both.
            response.StatusCode = (int)httpStatusCode;

            // Create standardized error response
            var error = ErrorResponseHelper.CreateErrorFromException(exception, response.StatusCode);

            // Serialize to JSON
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            // Names come out camelCase, such as httpStatusCode. Null members such as stackTrace
            // are left out of the JSON, and stackTrace is always null, so the output never has
            // that field.
            var jsonResponse = JsonSerializer.Serialize(error, jsonOptions);

            await response.WriteAsync(jsonResponse);
        }
    }
}
