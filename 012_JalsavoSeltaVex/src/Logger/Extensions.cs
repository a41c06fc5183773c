using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Jalsavo.SeltaVex.Logger.Extensions
{
    /// <summary>
    /// Routes Microsoft.Extensions.Logging into <see cref="RLog"/>.
    /// </summary>
    public static class RLogExtensions
    {
        /// <summary>
        /// Makes the host log through <see cref="RLog"/>.
        /// </summary>
        public static IHostBuilder UseRLog(this IHostBuilder hostBuilder) => hostBuilder.UseSerilog();

        /// <summary>
        /// Adds <see cref="RLog"/> as a logging provider.
        /// </summary>
        public static ILoggingBuilder AddRLog(this ILoggingBuilder loggingBuilder) => loggingBuilder.AddSerilog();
    }
}
