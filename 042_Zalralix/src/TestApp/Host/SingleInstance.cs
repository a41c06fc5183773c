using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Zalralix.Services.Intents.External;
using Jalsavo.SeltaVex.Logger;

namespace TestApp.Host;

/// <summary>Keeps one Zalralix instance running and hands later launches' files over to it.</summary>
public static class SingleInstance
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Held in a static field so the mutex stays owned for the whole process lifetime.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>
    /// One instance per data root: each points Zalralix at its own settings, so folding them
    /// into one would let the later launch's data path overwrite the earlier one's.
    /// </summary>
    private static string InstanceKey
    {
        get
        {
            // Program.DataPathVariable; named here as text because this file is built into the services
            // assembly, which the executable holding Program references.
            var dataPath = Environment.GetEnvironmentVariable("ZALRALIX_DATA_PATH");

            if (string.IsNullOrEmpty(dataPath))
            {
                // No data path gives the plain, unsuffixed names.
                return "";
            }

            // The path is made full and lower-cased so two spellings of one folder share an
            // instance; 12 hex characters are 48 bits of the hash.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataPath).ToLowerInvariant()));
            return $".{Convert.ToHexString(hash)[..12]}";
        }
    }

    /// <summary>One mutex per configured data root. Local\ prefix limits it to the user's session.</summary>
    private static string MutexName => @"Local\Jalsavo.Zalralix.SingleInstance" + InstanceKey;

    /// <summary>One pipe per data root and Windows user: another profile or a different account has its own session.</summary>
    private static string PipeName =>
        $"Jalsavo.Zalralix.SingleInstance.{Process.GetCurrentProcess().SessionId}.{Environment.UserName}{InstanceKey}";

    /// <summary>False in any later instance of the same application.</summary>
    public static bool TryClaimPrimary()
    {
        // created is false when the name already exists, so only the first launch becomes primary.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var created);
        return created;
    }

    /// <summary>Forwards a later launch's arguments to the running instance, then the caller exits.</summary>
    /// <remarks>Drops the request when no instance is listening within the timeout, e.g. one that has frozen.</remarks>
    public static void SendToPrimary(string[] args)
    {
        // Paths are resolved here, because the primary's working directory may differ.
        var payload = args.Select(Normalize).ToArray();

        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect((int)ConnectTimeout.TotalMilliseconds);
            // Lets the primary bring its window to the front, which Windows would otherwise refuse
            // to a background process.
            if (OperatingSystem.IsWindows())
                AllowSetForegroundWindow(AsfwAny);
            var json = JsonSerializer.SerializeToUtf8Bytes(payload);
            // The whole payload is one JSON array; the server reads up to end of stream, so
            // disposing the pipe ends the message.
            pipe.Write(json);
            pipe.Flush();
        }
        catch (Exception error) when (error is TimeoutException or IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Calls <paramref name="onRequest"/> for each batch a later launch sends; runs on its own thread.</summary>
    public static void Listen(Action<string[]> onRequest)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // A single server instance is created per loop pass, so senders are served one
                    // at a time and wait within the connect timeout.
                    using var pipe = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    pipe.WaitForConnection();
                    using var buffer = new MemoryStream();
                    pipe.CopyTo(buffer);
                    // A client that connects and sends nothing yields an empty batch, not a parse
                    // error.
                    var received = buffer.Length == 0
                        ? Array.Empty<string>()
                        : JsonSerializer.Deserialize<string[]>(buffer.ToArray()) ?? [];
                    // Runs on this listener thread; a handler that touches the UI must marshal
                    // itself.
                    onRequest(received);
                }
                catch (Exception error) when (error is IOException or JsonException)
                {
                    // Other exceptions, including ones thrown by onRequest, are not caught here
                    // and end the thread.
                    RLog.Warning("Ignoring a malformed request from another Zalralix start: {Message}", error.Message);
                }
            }
        })
        {
            // Background so the listener never keeps the process alive after the app closes.
            IsBackground = true,
            Name = "SingleInstanceListener",
        };
        thread.Start();
    }

    /// <summary>Paths arrive relative to the sending process — work out their full form here.</summary>
    private static string Normalize(string argument)
    {
        // Switches, blank arguments and deep links pass through unchanged.
        if (string.IsNullOrWhiteSpace(argument) || argument.StartsWith("--", StringComparison.Ordinal) || DeepLink.IsDeepLink(argument))
        {
            return argument;
        }
        try
        {
            return Path.GetFullPath(argument);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Unparseable arguments are forwarded as given.
            return argument;
        }
    }

    private const int AsfwAny = -1;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);
}
