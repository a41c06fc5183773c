using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.Runtime;

namespace Jalsavo.ElementsHub.ControlPanel;

/// <summary>
/// Carries the hub's console output from the running Control Panel to console viewers: the
/// panel serves it on a local pipe, and "--console" runs a viewer that prints it.
/// </summary>
public static class ConsolePipe
{
    private static readonly string _pipeName = "Jalsavo.ElementsHub.ControlPanel." + HubRuntimeDirectory.EnvironmentName + ".Console";

    /// <summary>
    /// Serves every viewer that connects: first the buffered output, then each new line.
    /// </summary>
    public static void Serve(HubOutputBuffer output, CancellationToken cancellationToken) => _ = Task.Run(async () =>
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream server = new(_pipeName, PipeDirection.Out, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
                await server.DisposeAsync();
                if (exception is IOException)
                    await Task.Delay(1000, CancellationToken.None);
                continue;
            }

            _ = ServeViewerAsync(server, output, cancellationToken);
        }
    }, CancellationToken.None);

    private static async Task ServeViewerAsync(NamedPipeServerStream server, HubOutputBuffer output, CancellationToken cancellationToken)
    {
        // Lines arrive on any thread; the channel hands them to this viewer's writer in order.
        Channel<string> lines = Channel.CreateUnbounded<string>();
        void OnLine(string line) => lines.Writer.TryWrite(line);
        output.LineAdded += OnLine;

        try
        {
            await using StreamWriter writer = new(server, new UTF8Encoding(false)) { AutoFlush = true };
            foreach (string line in output.Snapshot())
                await writer.WriteLineAsync(line);

            await foreach (string line in lines.Reader.ReadAllAsync(cancellationToken))
                await writer.WriteLineAsync(line);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // The viewer closed, or the panel is quitting.
        }
        finally
        {
            output.LineAdded -= OnLine;
            await server.DisposeAsync();
        }
    }

    /// <summary>
    /// Prints the running panel's hub output until the panel goes away. Returns 1 when no panel
    /// is running.
    /// </summary>
    public static int RunViewer(string title)
    {
        // The panel is a GUI executable on Windows, so a viewer started from it needs its own
        // console window.
        if (OperatingSystem.IsWindows())
            AllocConsole();

        try
        {
            Console.Title = title;
        }
        catch (Exception exception) when (exception is IOException or PlatformNotSupportedException)
        {
        }

        using NamedPipeClientStream client = new(".", _pipeName, PipeDirection.In);
        try
        {
            client.Connect(3000);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
            Console.Error.WriteLine("The Elements Hub Control Panel is not running.");
            return 1;
        }

        using StreamReader reader = new(client, Encoding.UTF8);
        while (reader.ReadLine() is { } line)
            Console.WriteLine(line);

        return 0;
    }

    /// <summary>
    /// Opens a viewer in a console window of its own.
    /// </summary>
    public static void OpenViewer()
    {
        if (Environment.ProcessPath is not { } exe)
            return;

        try
        {
            ProcessStartInfo startInfo = OperatingSystem.IsWindows()
                ? new(exe) { UseShellExecute = true }
                : new("x-terminal-emulator") { UseShellExecute = false, ArgumentList = { "-e", exe } };
            startInfo.ArgumentList.Add("--console");
            using Process? _ = Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No terminal to open it in.
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();
}
