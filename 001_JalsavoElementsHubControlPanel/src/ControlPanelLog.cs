/*
 * Sets up file logging for the Control Panel, with one folder per version under LogRoot. It also
 * sends unhandled and unobserved task exceptions into that log. Program calls Initialize once
 * after the console-viewer check.
 */
using System.Reflection;
using Jalsavo.ElementsHub.Runtime;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.ControlPanel;

/// <summary>
/// Logging of the Control Panel itself, separate from the hub's logs.
/// </summary>
public static class ControlPanelLog {
    /// <summary>
    /// The Logs folder beside the hub's runtime directory.
    /// </summary>
    public static string LogRoot => Path.Combine(
        Path.GetDirectoryName(HubRuntimeDirectory.DefaultPath) ?? AppContext.BaseDirectory,
        "Logs");

    public static void Initialize() {
        var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        string version = AppHelpers.GetCurrentVersion(entryAssembly);

        // Each start writes a new file named by its UTC start time, so runs never share a log.
        RLog.Initialize(new RLogOptions {
            UseConsole = false,
            UseFile = true,
            MinimumLevel = MinimumLevel.Debug,
            LogPath = Path.Combine(LogRoot, version),
            LogFilename = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-controlpanel.log"
        });

        AppDomain.CurrentDomain.UnhandledException += (_, e) => {
            RLog.Fatal(e.ExceptionObject as Exception, "Unhandled exception, the Control Panel terminates.");
            // Closing flushes the log before the process dies.
            RLog.Close();
        };
        TaskScheduler.UnobservedTaskException += (_, e) => {
            RLog.Error(e.Exception, "Unobserved task exception.");
            // Marking it observed keeps the runtime from escalating the exception.
            e.SetObserved();
        };
    }
}
