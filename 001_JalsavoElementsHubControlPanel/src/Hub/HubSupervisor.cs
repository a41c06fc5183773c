/*
 * Supervises one Hub process. At start-up it tries to adopt a running instance, either one listed
 * in the runtime directory or an older one on the default port, and otherwise launches its own
 * child. Start, stop, restart, attach and the two-second health check all run under one
 * single-permit semaphore, so only one of them runs at a time. Every change goes through Publish,
 * which swaps in a whole immutable HubStatus and raises StatusChanged. Console lines reach Output
 * either from the child's redirected streams or from a tail on an adopted Hub's log file;
 * StartChildAsync stops the tail before launching, and StartTail refuses to start while a child
 * exists.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using Jalsavo.ElementsHub.Runtime;

namespace Jalsavo.ElementsHub.ControlPanel.Hub;

/// <summary>
/// Owns the relationship with one Hub instance: finding it already running, starting it,
/// following its console output, and stopping it.
/// </summary>
/// <remarks>
/// When the panel starts the Hub it passes <c>--started-by control-panel</c> and follows
/// the child's output and exit. When it attaches instead, it follows the Hub's log file.
/// The Hub publishes its per-instance runtime descriptor and takes shutdown through its
/// lifecycle endpoint.
/// </remarks>
public sealed class HubSupervisor : IAsyncDisposable
{
    /// <summary>
    /// The poll interval paces the health loop. The start timeout bounds how long a new child has
    /// to publish a descriptor and answer. The exit timeout is how long a stop waits before killing
    /// the process tree.
    /// </summary>
    static readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(2);
    static readonly TimeSpan _startTimeout = TimeSpan.FromSeconds(90);
    static readonly TimeSpan _exitTimeout = TimeSpan.FromSeconds(30);

    readonly ControlPanelOptions _options;
    readonly HubRuntimeDirectory _runtimeDirectory;
    readonly Uri _defaultUrl;
    readonly HttpClient _http;
    /// <summary>
    /// Held by every lifecycle operation and by each health check; the health loop only tries it
    /// with a zero timeout, so it skips a tick instead of queueing behind a start or stop.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set only after Start succeeds. It is cleared by OnChildExited or DisposeAsync, and its
    /// identity tells StartChildAsync and OnChildExited whether an event still concerns the current
    /// child.
    /// </summary>
    Process? _child;
    LogFileTail? _tail;

    /// <summary>
    /// Volatile so that threads reading Status, such as UI code or the Exited handler, see the last
    /// reference Publish stored.
    /// </summary>
    volatile HubStatus _status = new();
    /// <summary>
    /// Sent to the child as --requested-by; RestartAsync clears it, so a restarted child carries
    /// only --started-by.
    /// </summary>
    string? _requestedBy;

    public HubSupervisor(ControlPanelOptions options, HubRuntimeDirectory runtimeDirectory)
    {
        _options = options;
        _runtimeDirectory = runtimeDirectory;
        // Port 42042 unless HubPort is set; this URL is only used for the fallback attach to an
        // older Hub.
        _defaultUrl = new Uri($"http://localhost:{options.HubPort ?? 42042}/");
        _http = HubApiClient.CreateHttpClient();
        _requestedBy = options.RequestedBy;
    }

    public HubOutputBuffer Output { get; } = new();

    /// <summary>The most recent picture of the Hub.</summary>
    public HubStatus Status => _status;

    /// <summary>True while a console stream is attached — a child we own or a log file we follow.</summary>
    public bool HasLiveOutput => _child is not null || _tail is not null;

    /// <summary>Raised on whichever thread noticed the change.</summary>
    public event Action<HubStatus>? StatusChanged;

    /// <summary>Adopts a running instance, or starts a Hub under the panel's control.</summary>
    public async Task InitializeAsync()
    {
        // Fire-and-forget. Its first tick comes after two seconds, and any tick that finds the
        // gate held by this attach or a start is skipped.
        _ = RunHealthLoopAsync(_lifetime.Token);

        await _gate.WaitAsync();
        bool attached;
        try
        {
            attached = await TryAttachAsync(_lifetime.Token);
        }
        finally
        {
            _gate.Release();
        }

        // The gate is released before StartAsync takes it again, so a health tick can attach in
        // between; StartAsync's state guard then returns without launching a second Hub.
        if (!attached)
        {
            await StartAsync(_options.RequestedBy);
        }
    }

    public async Task StartAsync(string? requestedBy = null)
    {
        await _gate.WaitAsync();
        try
        {
            // Starting, Running and Stopping block a new launch. NotStarted, Stopped and Error
            // allow one, so repeated clicks do not spawn duplicates.
            if (_status.State is HubState.Starting or HubState.Running or HubState.Stopping)
            {
                return;
            }

            _requestedBy = requestedBy;
            await StartChildAsync(_lifetime.Token);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopCoreAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RestartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // A Hub that cannot be stopped, such as an older one on the fixed port, is left
            // running, and a new child is launched anyway.
            if (_status.CanStop)
            {
                await StopCoreAsync();
            }

            _requestedBy = null;
            await StartChildAsync(_lifetime.Token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The updated client is replacing this one. A Hub the panel started closes with it;
    /// one attached to is somebody else's and keeps running — that client still uses it.
    /// </summary>
    public async Task StopIfOwnedAsync()
    {
        var status = _status;

        // Reads the status once, outside the gate; StopAsync then rechecks its own preconditions
        // under the gate.
        if (status is { IsOwned: true, CanStop: true, State: not HubState.NotStarted })
        {
            await StopAsync();
        }
    }

    async Task StartChildAsync(CancellationToken cancellationToken)
    {
        var path = _options.HubExecutable;

        if (!File.Exists(path))
        {
            Publish(new HubStatus { State = HubState.Error, Message = new HubMessage("Msg.NotFound", path) });
            return;
        }

        // Drops any followed log file so adopted-Hub lines do not mix with the new child's output.
        StopTail();
        Publish(new HubStatus { State = HubState.Starting });
        Output.AppendNote("Starting " + path);

        var startInfo = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory
        };

        // FromDescriptor compares the descriptor's StartedBy with this same value to set IsOwned.
        startInfo.ArgumentList.Add("--started-by");
        startInfo.ArgumentList.Add("control-panel");

        if (_requestedBy is { } requestedBy)
        {
            startInfo.ArgumentList.Add("--requested-by");
            startInfo.ArgumentList.Add(requestedBy);
        }

        // Without a configured port the Hub chooses its own address, which is later read from its
        // runtime descriptor.
        if (_options.HubPort is { } port)
        {
            startInfo.ArgumentList.Add("--urls");
            startInfo.ArgumentList.Add($"http://localhost:{port}");
        }

        // EnableRaisingEvents is required for Exited to fire. Handlers are attached before Start
        // so no early output or exit is missed.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => AppendOutput(e.Data);
        process.ErrorDataReceived += (_, e) => AppendOutput(e.Data);
        process.Exited += (_, _) => OnChildExited(process);

        try
        {
            process.Start();
        }
        catch (Exception exception)
        {
            process.Dispose();
            Output.AppendNote("Could not start the hub: " + exception.Message);
            Publish(new HubStatus
            {
                State = HubState.Error,
                Message = new HubMessage("Msg.StartFailed", exception.Message)
            });
            return;
        }

        // The id is captured at once because OnChildExited may dispose the process at any moment
        // once it has started.
        var processId = process.Id;
        _child = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow + _startTimeout;

        // OnChildExited clears _child and disposes the process, so only the captured id is used here.
        while (ReferenceEquals(_child, process) && DateTime.UtcNow < deadline)
        {
            // Success needs all three: a descriptor for this process id, a local base URL in it,
            // and a version answer from that URL.
            if (_runtimeDirectory.TryRead(processId) is { } descriptor
                && descriptor.LocalBaseUrl() is { } url
                && await ProbeAsync(url, cancellationToken) is { } version)
            {
                Output.AppendNote($"Hub running on {url} (process {processId}).");
                Publish(FromDescriptor(descriptor, url, version));
                return;
            }

            // Polls every 250 ms, so up to about 360 attempts in 90 s. Cancellation of the
            // lifetime token throws out to the caller.
            await Task.Delay(250, cancellationToken);
        }

        // Reached with the child still ours only on timeout; if the child exited first,
        // OnChildExited has already published the outcome.
        if (ReferenceEquals(_child, process))
        {
            Output.AppendNote($"The hub did not answer within {_startTimeout.TotalSeconds:0} s.");
            // CanStop depends on having a URL, because stopping goes through the Hub's lifecycle
            // endpoint.
            var silentUrl = _runtimeDirectory.TryRead(processId)?.LocalBaseUrl();

            Publish(_status with
            {
                State = HubState.Error,
                BaseUrl = silentUrl,
                ProcessId = processId,
                IsOwned = true,
                CanStop = silentUrl is not null,
                Message = new HubMessage("Msg.NoAnswer")
            });
        }
    }

    async Task StopCoreAsync()
    {
        var status = _status;

        // A Hub adopted on the default port has no process id and CanStop false, so stopping it
        // does nothing.
        if (!status.CanStop || status.BaseUrl is null || status.ProcessId is not { } processId)
        {
            return;
        }

        Publish(status with { State = HubState.Stopping, Message = null });
        Output.AppendNote("Asking the hub to exit.");

        // The handle is taken before the exit request, so waiting still works if the Hub exits
        // quickly; looking it up afterwards could fail for an id that no longer exists.
        using var process = TryGetProcess(processId);

        try
        {
            using var response = await _http.PostAsync(
                new Uri(status.BaseUrl, "v1/lifecycle/exit"),
                content: null);

            response.EnsureSuccessStatusCode();
        }
        catch (Exception exception)
        {
            // A failed request is only noted; the wait and, if needed, the kill below still
            // happen.
            Output.AppendNote("Exit request failed: " + exception.Message);
        }

        if (process is not null)
        {
            using var timeout = new CancellationTokenSource(_exitTimeout);

            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                Output.AppendNote($"The hub did not exit within {_exitTimeout.TotalSeconds:0} s and was terminated.");
                // Kills the whole process tree after the 30 s wait, then waits without a limit for
                // the exit.
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
        }

        StopTail();
        Output.AppendNote("Hub stopped.");
        // Stopped is published even if the child's Exited event comes later; OnChildExited then
        // only logs the exit code because of its state check.
        Publish(new HubStatus { State = HubState.Stopped });
    }

    async Task<bool> TryAttachAsync(CancellationToken cancellationToken)
    {
        // The first descriptor that matches the port filter and answers a probe is adopted; the
        // rest are not tried.
        foreach (var descriptor in _runtimeDirectory.ReadAlive())
        {
            var url = descriptor.LocalBaseUrl();

            // && binds tighter than ||, so a descriptor is skipped if it has no URL or if a port
            // is configured and differs from it.
            if (url is null || _options.HubPort is { } port && url.Port != port)
            {
                continue;
            }

            if (await ProbeAsync(url, cancellationToken) is { } version)
            {
                Output.AppendNote($"Attached to the hub on {url} (process {descriptor.ProcessId}, started by {descriptor.StartedBy}).");
                StartTail(descriptor.LogFile);
                Publish(FromDescriptor(descriptor, url, version));
                return true;
            }
        }

        // Checking the listener list first avoids probing a port nobody uses.
        if (IsListening(_defaultUrl.Port) && await ProbeAsync(_defaultUrl, cancellationToken) is { } fallback)
        {
            Output.AppendNote($"Attached to an older hub on {_defaultUrl}; it cannot be stopped from here.");

            // Without a ProcessId, IsAlive later reports this Hub as gone whenever a probe fails,
            // and the status falls back to NotStarted.
            Publish(new HubStatus
            {
                State = HubState.Running,
                BaseUrl = _defaultUrl,
                Version = fallback,
                CanStop = false,
                Message = new HubMessage("Msg.CannotStop")
            });

            return true;
        }

        return false;
    }

    async Task RunHealthLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(_pollInterval);

        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                if (!await _gate.WaitAsync(0, cancellationToken))
                {
                    continue; // a start, stop or restart is in progress
                }

                try
                {
                    await CheckHealthAsync(cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Output.AppendNote("Health check failed: " + exception.Message);
                }
                finally
                {
                    _gate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    async Task CheckHealthAsync(CancellationToken cancellationToken)
    {
        var status = _status;

        if (status.BaseUrl is null)
        {
            // Only NotStarted and Error try to attach again. A Hub the panel stopped (state
            // Stopped) stays stopped rather than being re-adopted on the next tick.
            if (status.State is HubState.NotStarted or HubState.Error)
            {
                await TryAttachAsync(cancellationToken);
            }

            return;
        }

        if (await ProbeAsync(status.BaseUrl, cancellationToken) is { } version)
        {
            // Publishes only on a change of state or version, so a steady Hub raises no event
            // every two seconds. A stoppable Hub's message is cleared; Msg.CannotStop stays for an
            // older Hub.
            if (status.State != HubState.Running || status.Version != version)
            {
                Publish(status with
                {
                    State = HubState.Running,
                    Version = version,
                    Message = status.CanStop ? null : status.Message
                });
            }

            return;
        }

        // The probe failed. If the process is gone, an owned Hub becomes Stopped with a message,
        // and any other becomes NotStarted, which lets the next tick look for a Hub to attach to.
        if (!IsAlive(status.ProcessId))
        {
            StopTail();
            Output.AppendNote("The hub is no longer running.");

            Publish(new HubStatus
            {
                State = status.IsOwned ? HubState.Stopped : HubState.NotStarted,
                Message = status.IsOwned ? new HubMessage("Msg.StoppedUnexpectedly") : null
            });

            return;
        }

        // The process is alive but silent: Running turns to Error. A later successful probe
        // restores Running through the branch above.
        if (status.State == HubState.Running)
        {
            Publish(status with { State = HubState.Error, Message = new HubMessage("Msg.NotResponding") });
        }
    }

    void OnChildExited(Process process)
    {
        // Ignores exits of a process that is no longer the current child, for example the old
        // child whose event arrives after RestartAsync has installed a new one, or any child after
        // DisposeAsync.
        if (!ReferenceEquals(process, _child))
        {
            return;
        }

        // The exit code is read before Dispose; it is null if the runtime cannot supply it.
        var exitCode = TryGetExitCode(process);
        _child = null;
        process.Dispose();

        // Exits during or after a deliberate stop (the event may come after Stopped is published) or
        // before a status was set are only logged, not reported as errors.
        if (_status.State is HubState.NotStarted or HubState.Stopping or HubState.Stopped)
        {
            Output.AppendNote($"Hub exited with code {exitCode}.");
            return;
        }

        Output.AppendNote($"Hub exited unexpectedly with code {exitCode}.");
        Publish(new HubStatus { State = HubState.Error, Message = new HubMessage("Msg.ExitedWithCode", exitCode) });
    }

    void StartTail(string? logFile)
    {
        StopTail();

        // Only an adopted Hub is followed through its file; the panel's own child already streams
        // its output.
        if (_child is null && logFile is not null && File.Exists(logFile))
        {
            Output.AppendNote($"Following the hub log file {logFile}.");
            _tail = new LogFileTail(logFile, Output);
            _tail.Start();
        }
    }

    void StopTail()
    {
        _tail?.Dispose();
        _tail = null;
    }

    void AppendOutput(string? line)
    {
        if (line is not null)
        {
            Output.Append(line);
        }
    }

    async Task<string?> ProbeAsync(Uri baseUrl, CancellationToken cancellationToken)
    {
        try
        {
            // A non-success status gives null. A body without a "version" property gives
            // "unknown". Network errors, timeouts and bad JSON give null, unless the caller's
            // token was cancelled; then the exception propagates.
            using var response = await _http.GetAsync(new Uri(baseUrl, "v1/system/version"), cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            return document.RootElement.TryGetProperty("version", out var value)
                ? value.GetString()
                : "unknown";
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            return null;
        }
    }

    static HubStatus FromDescriptor(
        HubRuntimeDescriptor descriptor, Uri url, string? version) =>
        new()
        {
            State = HubState.Running,
            BaseUrl = url,
            Version = version,
            ProcessId = descriptor.ProcessId,
            IsOwned = descriptor.StartedBy == "control-panel",
            RequestedBy = HubStartedBy.NormalizeRequestedBy(descriptor.RequestedBy),
            CanStop = true,
            LogFile = descriptor.LogFile,
            StartedAt = descriptor.StartedAt
        };

    /// <summary>TCP listeners are visible to any process, unlike most sockets on Windows.</summary>
    static bool IsListening(int port)
    {
        try
        {
            return IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners()
                .Any(endpoint => endpoint.Port == port);
        }
        catch (NetworkInformationException)
        {
            // If listeners cannot be listed, the port is assumed to be in use, and the probe
            // decides.
            return true;
        }
    }

    static Process? TryGetProcess(int processId)
    {
        try
        {
            return Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process with that id is running.
            return null;
        }
    }

    static bool IsAlive(int? processId)
    {
        if (processId is not { } id)
        {
            return false;
        }

        using var process = TryGetProcess(id);

        return process is not null && !process.HasExited;
    }

    static int? TryGetExitCode(Process process)
    {
        try
        {
            return process.ExitCode;
        }
        catch (InvalidOperationException)
        {
            // ExitCode throws InvalidOperationException when no exit code is available.
            return null;
        }
    }

    void Publish(HubStatus status)
    {
        // Stored before the event fires, so handlers that read Status see the value they are
        // given.
        _status = status;
        StatusChanged?.Invoke(status);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the health loop and any pending start wait. The Hub process itself is
        // not stopped here; StopIfOwnedAsync does that, and clearing _child makes a later Exited
        // event a no-op.
        await _lifetime.CancelAsync();
        StopTail();
        _child = null;
        _http.Dispose();
        _lifetime.Dispose();
    }
}
