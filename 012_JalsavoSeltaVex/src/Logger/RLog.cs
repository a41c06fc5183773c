/*
 * Initialize builds a Serilog configuration from RLogOptions, with a minimum level and an optional
 * console sink and file sink, then swaps it in as the global Log.Logger and disposes the logger it
 * replaces. LogFilename and Log.Logger are the shared state, and a repeated Initialize resets
 * both. The level methods below forward to Serilog's static Log, so they write through whichever
 * logger was installed last. Close flushes and closes that global logger.
 */
using Serilog;
using Serilog.Events;

namespace Jalsavo.SeltaVex.Logger
{
    /// <summary>
    /// The application log: console and/or file, written through Serilog.
    /// </summary>
    public static class RLog
    {
        /// <summary>
        /// The console/file line shape: <c>[12:00:00 INF] message</c>.
        /// </summary>
        private const string OutputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// The full path of the current log file, or null when no file is written.
        /// </summary>
        public static string? LogFilename { get; private set; }

        /// <summary>
        /// Sets up the log. Until then nothing is written.
        /// </summary>
        /// <param name="options">The log options.</param>
        public static void Initialize(RLogOptions options)
        {
            // The cast maps by numeric value, so MinimumLevel's members must keep the same numbers
            // as Serilog's LogEventLevel members.
            var configuration = new LoggerConfiguration()
                .MinimumLevel.Is((LogEventLevel)options.MinimumLevel);

            if (options.UseConsole)
                configuration.WriteTo.Console(outputTemplate: OutputTemplate);

            // Reset first, so a repeated Initialize with UseFile off leaves no stale path from an
            // earlier call.
            LogFilename = null;
            if (options.UseFile)
            {
                // Creates any missing parent folders and does nothing when the folder already
                // exists, so the file sink can open its path.
                Directory.CreateDirectory(options.LogPath);
                LogFilename = Path.Combine(options.LogPath, options.LogFilename);
                // shared: true lets more than one process append to the same file.
                configuration.WriteTo.File(LogFilename, outputTemplate: OutputTemplate, shared: true);
            }

            // The old logger is disposed only after the new one is in place, so no event finds
            // Log.Logger disposed. Disposing it closes its sinks, including a file opened by an
            // earlier Initialize.
            var previous = Log.Logger;
            Log.Logger = configuration.CreateLogger();
            (previous as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Flushes and closes the log.
        /// </summary>
        public static void Close() => Log.CloseAndFlush();

        /// <summary>
        /// Templates use Serilog's named holes, matched to propertyValues by position: ("Port
        /// {Port}", 80) logs "Port 80" with a Port property.
        /// </summary>
        public static void Verbose(string messageTemplate, params object?[] propertyValues) => Log.Verbose(messageTemplate, propertyValues);

        public static void Debug(string messageTemplate, params object?[] propertyValues) => Log.Debug(messageTemplate, propertyValues);

        public static void Debug(Exception? exception, string messageTemplate, params object?[] propertyValues) => Log.Debug(exception, messageTemplate, propertyValues);

        public static void Info(string messageTemplate, params object?[] propertyValues) => Log.Information(messageTemplate, propertyValues);

        public static void Info(Exception? exception, string messageTemplate, params object?[] propertyValues) => Log.Information(exception, messageTemplate, propertyValues);

        public static void Warning(string messageTemplate, params object?[] propertyValues) => Log.Warning(messageTemplate, propertyValues);

        public static void Warning(Exception? exception, string messageTemplate, params object?[] propertyValues) => Log.Warning(exception, messageTemplate, propertyValues);

        public static void Error(string messageTemplate, params object?[] propertyValues) => Log.Error(messageTemplate, propertyValues);

        public static void Error(Exception? exception, string messageTemplate, params object?[] propertyValues) => Log.Error(exception, messageTemplate, propertyValues);

        public static void Fatal(string messageTemplate, params object?[] propertyValues) => Log.Fatal(messageTemplate, propertyValues);

        public static void Fatal(Exception? exception, string messageTemplate, params object?[] propertyValues) => Log.Fatal(exception, messageTemplate, propertyValues);
    }
}
