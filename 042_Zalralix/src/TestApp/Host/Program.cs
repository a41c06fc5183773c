/*
 * Entry point: applies an optional data path from the environment, runs Velopack's install hooks,
 * handles the shell-integration switches, then either forwards the arguments to a running instance
 * or starts the WPF app.
 */
using System;
using System.Linq;
using System.Windows;
using Zalralix.NativeCore;
using Velopack;

namespace TestApp.Host;

public class Program
{
    public const string DataPathVariable = "ZALRALIX_DATA_PATH";

    [STAThread]
    public static void Main(string[] args)
    {
        var dataPath = Environment.GetEnvironmentVariable(DataPathVariable);

        if (!string.IsNullOrEmpty(dataPath))
        {
            Constants.ConfigureApplicationConfigPath(dataPath);
        }

        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => ShellIntegration.Register())
            .OnAfterUpdateFastCallback(_ => ShellIntegration.Register())
            .OnBeforeUninstallFastCallback(_ => ShellIntegration.Unregister())
            .Run();

        if (args.Contains(ShellIntegration.RegisterArgument))
        {
            ShellIntegration.Register();
            return;
        }

        if (args.Contains(ShellIntegration.UnregisterArgument))
        {
            ShellIntegration.Unregister();
            return;
        }

        // A false result means another process already holds this data root's mutex, so the
        // arguments go to it and this process exits.
        if (!SingleInstance.TryClaimPrimary())
        {
            SingleInstance.SendToPrimary(args);
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
