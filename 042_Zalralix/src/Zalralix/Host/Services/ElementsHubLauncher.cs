using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>
/// Starts Elements Hub. The copy that came with the installer (inside lib/ElementsHub)
/// is used when there is one, otherwise the copy installed for the current user.
/// </summary>
public static class ElementsHubLauncher
{
    private const string ControlPanelExecutable = "ElementsHub.ControlPanel.exe";
    private const string HubExecutable = "ElementsHub.exe";

    private static string BundleDirectory => Path.Combine(AppContext.BaseDirectory, "lib", "ElementsHub");

    private static string InstalledDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "com.jalsavoinstruments.elements-hub.release", "current");

    public static string? FindExecutable()
    {
        // Both candidates are Windows executables, so no other platform gets a result.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // The bundled directory comes before the installed one, and within each the control panel
        // comes before the bare hub, so the first match found wins.
        foreach (var directory in new[] { BundleDirectory, InstalledDirectory })
        {
            foreach (var name in new[] { ControlPanelExecutable, HubExecutable })
            {
                var candidate = Path.Combine(directory, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <returns>The executable started, or null when none was started.</returns>
    public static string? Start(int port)
    {
        var executable = FindExecutable();
        if (executable is null)
        {
            RLog.Info("No bundled or installed Elements Hub found to start.");
            return null;
        }

        // Start and Stop must classify the same path the same way, since the form of the shutdown
        // request depends on it.
        var isControlPanel = Path.GetFileName(executable)
            .Equals(ControlPanelExecutable, StringComparison.OrdinalIgnoreCase);
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)
        };
        if (isControlPanel)
        {
            // Run the control panel minimized and tell it which port the hub should use.
            startInfo.ArgumentList.Add("--minimized");
            startInfo.ArgumentList.Add("--hub-port");
            // The invariant culture keeps the port digits free of any locale formatting.
            startInfo.ArgumentList.Add(port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add("--requested-by");
            startInfo.ArgumentList.Add("Zalralix");
        }
        else
        {
            // Run a bare hub without a window, listening on the port we asked for.
            startInfo.CreateNoWindow = true;
            startInfo.ArgumentList.Add("--urls");
            startInfo.ArgumentList.Add($"http://localhost:{port}");
        }

        try
        {
            // Only the launch matters here, so the handle is released at once. Start and Stop find
            // the hub again by its path and port.
            Process.Start(startInfo)?.Dispose();
            RLog.Info("Started {Executable} for Elements Hub on port {Port}.", executable, port);
            return executable;
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not start {Executable}.", executable);
            return null;
        }
    }

    /// <summary>
    /// Asks the hub to quit and waits, up to the timeout, until the port is free and
    /// the process is gone. A control panel is asked through its --quit switch, a bare
    /// hub through its exit endpoint.
    /// </summary>
    public static async Task Stop(string executable, int port, TimeSpan timeout)
    {
        var isControlPanel = Path.GetFileName(executable)
            .Equals(ControlPanelExecutable, StringComparison.OrdinalIgnoreCase);
        try
        {
            if (isControlPanel)
            {
                var startInfo = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(executable)
                };
                startInfo.ArgumentList.Add("--quit");
                // The --quit run is a second instance that only passes the request on, so it is
                // not awaited; the wait below watches the port and the running process instead.
                using var control = Process.Start(startInfo);
            }
            else
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                // The response is not checked; the hub may drop the connection while it exits, and
                // the loop below decides whether it stopped.
                using var response = await http.PostAsync($"http://localhost:{port}/v1/lifecycle/exit", null);
            }
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not ask Elements Hub to stop.");
            // If the request itself failed, nothing will shut down, so waiting out the timeout
            // would gain nothing.
            return;
        }

        var deadline = DateTime.UtcNow + timeout;
        // The hub counts as stopped only when its port is free and no process from this exact path
        // is left. A process can hold on briefly after its port closes, or the port can linger
        // after a quit request.
        while (DateTime.UtcNow < deadline && (await IsListening(port) || IsRunning(executable)))
        {
            await Task.Delay(250);
        }

        // Checked again after the loop, because the loop also ends when the deadline passes with
        // the hub still up.
        var stopped = !await IsListening(port) && !IsRunning(executable);
        RLog.Info("Elements Hub stopped: {Stopped}.", stopped);
    }

    private static bool IsRunning(string executable)
    {
        // Every Process object returned is disposed, including those after an early return, since
        // each one is wrapped in its own using.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            using (process)
            {
                try
                {
                    // Matching the full path keeps processes with the same name from other
                    // directories from counting. Reading MainModule can throw for processes of
                    // other users or ones that are exiting.
                    if (string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // No permission to read the module — e.g. it is being torn down. Ignore it.
                }
            }
        }

        return false;
    }

    public static async Task<bool> IsListening(int port)
    {
        try
        {
            // A port in the listener table is taken even if a connect would be refused, so the
            // table is checked before any probe.
            var endpoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            if (endpoints.Any(endpoint => endpoint.Port == port))
            {
                return true;
            }
        }
        catch (NetworkInformationException)
        {
            // The listener table could not be read; treat the port as taken.
            return true;
        }

        // Try a connect-probe against every local address family. Hub may bind IPv4 only
        // (TcpListener(IPAddress.Any)) or IPv6 dual-stack (TcpListener(IPv6Any)).
        var attempts = new[]
        {
            AcceptsConnection(System.Net.IPAddress.Loopback, port),
            AcceptsConnection(System.Net.IPAddress.IPv6Loopback, port)
        };
        // Returns on the first probe that connects; a probe that fails or times out is dropped,
        // and false comes only after both have failed. Each probe gives up after
        // ConnectProbeTimeout, so this waits about 300 ms at most.
        while (true)
        {
            var finished = await Task.WhenAny(attempts);
            if (await finished)
            {
                return true;
            }

            attempts = attempts.Where(t => t != finished).ToArray();
            if (attempts.Length == 0)
            {
                return false;
            }
        }
    }

    private static readonly TimeSpan ConnectProbeTimeout = TimeSpan.FromMilliseconds(300);

    private static async Task<bool> AcceptsConnection(System.Net.IPAddress address, int port)
    {
        try
        {
            using var client = new TcpClient(address.AddressFamily);
            using var timeout = new System.Threading.CancellationTokenSource(ConnectProbeTimeout);
            await client.ConnectAsync(address, port, timeout.Token);
            return client.Connected;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return false;
        }
    }
}
