using Serilog.Events;

namespace Jalsavo.SeltaVex.Logger
{
    /// <summary>
    /// The minimum log level to log.
    /// </summary>
    public enum MinimumLevel
    {
        /// <summary>
        /// Verbose log level.
        /// </summary>
        Verbose = LogEventLevel.Verbose,
        /// <summary>
        /// Debug log level.
        /// </summary>
        Debug = LogEventLevel.Debug,
        /// <summary>
        /// Information log level.
        /// </summary>
        Information = LogEventLevel.Information,
        /// <summary>
        /// Warning log level.
        /// </summary>
        Warning = LogEventLevel.Warning,
        /// <summary>
        /// Error log level.
        /// </summary>
        Error = LogEventLevel.Error,
        /// <summary>
        /// Fatal log level.
        /// </summary>
        Fatal = LogEventLevel.Fatal
    }
}
