using Microsoft.AspNetCore.Builder;

namespace Jalsavo.ElementsHub.Business.Errors
{
    /// <summary>
    /// Extension methods for configuring exception handling middleware.
    /// </summary>
    public static class ExceptionHandlerExtensions
    {
        /// <summary>
        /// Adds the global exception handler middleware to the pipeline.
        /// </summary>
        /// <param name="app">The application builder.</param>
        /// <returns>The application builder for chaining.</returns>
        public static IApplicationBuilder UseGlobalExceptionHandler(this IApplicationBuilder app)
        {
            // Only exceptions thrown by middleware added after this call reach the handler, so it
            // should be registered early in the pipeline.
            return app.UseMiddleware<GlobalExceptionHandlerMiddleware>();
        }
    }
}
