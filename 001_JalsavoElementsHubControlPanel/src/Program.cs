/*
 * Entry point. Velopack hooks run first. A console flag starts only the viewer, and a relaunch
 * flag restarts the hub after an update and exits. Otherwise a single-instance check decides
 * whether to hand off to the running panel or start Avalonia with App.
 */
using Avalonia;
using Avalonia.Controls;
using Jalsavo.ElementsHub.ControlPanel;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.ControlPanel.Settings;
using Jalsavo.SeltaVex.Logger;
using Velopack;

internal class Program {
    private static int Main(string[] args) {
        // Runs before anything else so install and uninstall hooks are handled; autostart is
        // disabled before uninstall.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => Autostart.Disable())
            .Run();

        // The viewer returns before logging is initialised, so it writes no Control Panel log.
        if (args.Contains("--console"))
            return ConsolePipe.RunViewer("Elements Hub Console");

        ControlPanelLog.Initialize();

        // Arguments before the marker are panel options and those after go to the hub: for [a, b,
        // --restart-hub, c], options parse [a, b] and the hub gets [c].
        int relaunch = Array.IndexOf(args, "--restart-hub");
        if (relaunch >= 0) {
            var options = ControlPanelOptions.Parse(args[..relaunch]);
            RLog.Info("Relaunching the hub after an update: {hub}", options.HubExecutable);
            int code = HubRelauncher.Relaunch(options.HubExecutable, args[(relaunch + 1)..]);
            RLog.Close();
            return code;
        }

        var opts = ControlPanelOptions.Parse(args);

        using SingleInstance? singleInstance = SingleInstance.TryAcquire(opts.QuitRunningInstance, opts.StartMinimized, opts.RequestedBy);
        // Null means another instance holds the lock and has received the quit or activate
        // request, so this process exits with 0.
        if (singleInstance is null) {
            RLog.Info(opts.QuitRunningInstance ? "Asked the running Control Panel to quit." : "Control Panel already running, brought it to the front.");
            RLog.Close();
            return 0;
        }

        RLog.Info("Control Panel started, hub executable {hub}.", opts.HubExecutable);

        // The instance is handed to App, and the using declaration disposes it only after the
        // desktop lifetime ends.
        int code2 = AppBuilder.Configure(() => new App {
                Options = opts,
                SingleInstance = singleInstance
            })
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        RLog.Info("Control Panel stopped.");
        RLog.Close();
        return code2;
    }
}
