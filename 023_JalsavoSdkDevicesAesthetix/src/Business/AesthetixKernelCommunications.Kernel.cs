/*
 * Starts, watches and stops the external kernel process that the socket code talks to. StartKernel
 * first clears out leftover processes. StartUpKernelProcess then locates the runtime directory and
 * executable under the application's lib folder, prepares the license file, reserves two loopback
 * ports and launches the process with those ports on its command line. It polls every 300 ms while
 * standard output advances through stage markers. Stage 3 ends the wait; cancellation, process
 * exit, any standard-error line, or 300 s without a stage change end it with an exception. After
 * start-up, StartKernel opens the sockets and requests the full status.
 */
using Jalsavo.SeltaVex.Extensions;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.SeltaVex.Services.Network;
using Jalsavo.SeltaVex.Services.Processes;
using Jalsavo.Sdk.Devices.Aesthetix.Business.DTOs;
using Jalsavo.Sdk.Devices.Aesthetix.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Errors;
using System.Diagnostics;
using System.Net.Sockets;

namespace Jalsavo.Sdk.Devices.Aesthetix.Business;

public partial class AesthetixKernelCommunications
{
    /// <summary>
    /// Raised with the new stage text each time the start-up loop sees KernelStage change, and once
    /// with the initial "Initializing".
    /// </summary>
    public event EventHandler<string> KernelStageChanged;

    /// <summary>
    /// Processes are matched by name, so any running process with that name is affected, not only
    /// one started here. Exceptions while listing or killing are ignored.
    /// </summary>
    private async Task StopExistingInstance()
    {
        try
        {
            // Find all existing processes
            var existingInstances = Process.GetProcessesByName("Aesthetix").ToList();

            // Wait up to 20sec for existing processes to exit
            const int timeoutMilliseconds = 20000;
            const int pollIntervalMilliseconds = 100;

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // The wait only happens once a kernel has been started in this process, and that flag
            // is static. On the very first call, any leftover process is killed straight away.
            // Example: a kernel that exits 3 s after a stop ends the loop after about 30 polls.
            while (_kernelHasBeenStartedOnce && existingInstances.Count > 0 && stopwatch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                await Task.Delay(pollIntervalMilliseconds);
                existingInstances = Process.GetProcessesByName("Aesthetix").ToList();
            }

            stopwatch.Stop();

            // Whatever is still running after the wait, or after the 20-second limit, is killed.
            foreach (var p in existingInstances)
            {
                if (!p.HasExited)
                {
                    Console.WriteLine($"Killing {p.ProcessName} ({p.Id})...");
                    p.Kill();
                }
            }
        }
        catch (Exception)
        {
            //who cares
        }
    }

    public ActiveProcess? KernelProcess { get; set; }

    /// <summary>
    /// The steps run in order. First the stop command is sent and the sockets are closed. Then the
    /// main reader thread gets up to 20 s to stop. Only after that are the kernel processes waited
    /// on and, if needed, killed.
    /// </summary>
    public async Task StopKernel()
    {
        await StopCommunications(true);
        SpinWait.SpinUntil(() => MainCommsThreadActive == CommsStatus.Stopped, 20000);
        RLog.Info("Waiting for stopped Kernel executable...");
        await StopExistingInstance();
        RLog.Info("Aesthetix Kernel stopped.");
    }

    /// <summary>
    /// The three paths are kept so that FullStatusUpdateResponse can restart the kernel with the
    /// same arguments after a license download.
    /// </summary>
    public async Task StartKernel(string applicationPath, string settingsPath, string logPath, bool restartAfterLicenseUpdate = false, CancellationToken cancellationToken = default)
    {
        _applicationPath = applicationPath;
        _settingsPath = settingsPath;
        _logPath = logPath;

        await StopExistingInstance();
        await StartUpKernelProcess(applicationPath, settingsPath, logPath, restartAfterLicenseUpdate, cancellationToken);
        // A cancellation requested after the start-up loop finished is honoured here, before any
        // socket is opened.
        cancellationToken.ThrowIfCancellationRequested();

        RLog.Info("Starting Aesthetix Kernel communication...");

        // On success, the kernel is asked for its full status, whose reply drives
        // FullStatusUpdateResponse. It is also sent HARDWARE_REQUEST/PERIOD with the UTF-8 bytes
        // of "software". On failure only the socket errors are logged, and no exception is raised.
        if (await StartCommunications())
        {
            SendData(COMMAND.SETTINGS_REQUEST, SUBTYPE.FULL_STATUS, "");
            SendData(COMMAND.HARDWARE_REQUEST, SUBTYPE.PERIOD, "software"u8.ToArray());
        }
        else
        {
            RLog.Info("Aesthetix Kernel communication failed.");
            RLog.Info(KernelMainSocketErrorStatus?.ToString() ?? "");
            RLog.Info(KernelImageSocketErrorStatus?.ToString() ?? "");
        }
    }

    /// <summary>
    /// Must run before StartCommunications, because it fixes KernelMainPort and KernelImagePort,
    /// which the socket code connects to.
    /// </summary>
    private async Task StartUpKernelProcess(string applicationPath, string settingsPath, string logPath,
        bool restartAfterLicenseUpdate = false, CancellationToken cancellationToken = default)
    {
        // Set before anything can fail, so later StopExistingInstance calls wait for the process
        // to exit before killing it.
        _kernelHasBeenStartedOnce = true;
        // Settings from a previous kernel are replaced by a fresh object until a new full status
        // arrives.
        AesthetixDeviceSettings = new AesthetixDeviceSettings();

        // The one-shot download flag survives only a restart that follows a license update. A
        // normal start clears it, allowing one download. The restart passes true and keeps it set,
        // so a second missing-license report throws instead of downloading again.
        _licenseCheckDownloadExecuted &= restartAfterLicenseUpdate;

        string libPath = Path.Combine(applicationPath, "lib");

        // Locate the Halcon runtime directory by looking for the h-id file
        // in the subdirectories of lib.
        string? halconRoot = null;
        // The runtime root is the first subdirectory of lib that contains an h-id file. Finding
        // none is a start-up error.
        foreach (var subDir in Directory.GetDirectories(libPath))
        {
            if (File.Exists(Path.Combine(subDir, "h-id")))
            {
                halconRoot = subDir;
                break;
            }
        }

        if (halconRoot == null)
        {
            throw new DeviceConnectException(AesthetixErrorCodes.E18HalconDirectoryNotFound, $"hlib not found in {libPath}.", ExceptionCategory.InitialisationError);
        }

        // Setup Halcon runtime
        PrepareLicenseFile(settingsPath, halconRoot);

        // HALCON_LICENSE_FILE uses _halconLicenseFile, which PrepareLicenseFile has just set, so
        // that call must stay before this dictionary.
        var environmentVariables = new Dictionary<string, string>
        {
            { "HALCONROOT", halconRoot },
            { "HALCONARCH", "x64-win64" },
            { "HALCON_LICENSE_FILE", _halconLicenseFile },
            { "PATH", Path.Combine(halconRoot, "bin", "x64-win64") }
        };

        var execPath = Path.Combine(libPath, "AesthetixKernel", "bin");
        var execPathWithName = Path.Combine(execPath, "Aesthetix.exe");

        if (!File.Exists(execPathWithName))
        {
            throw new DeviceConnectException(AesthetixErrorCodes.E19AesthetixExeNotFound, $"Aesthetix.exe not found in {execPath}.", ExceptionCategory.InitialisationError);
        }

        if (logPath != null && !Directory.Exists(logPath))
        {
            Directory.CreateDirectory(logPath);
        }

        // The log file name starts with the UTC start time, so each start writes a new file. With
        // no log path, no -e argument is passed.
        var kernelLogPath = logPath is not null
            ? Path.Combine(logPath, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-aex-kernel.log")
            : null;
        RLog.Info("Kernel log file: {LogFile}", kernelLogPath ?? "");

        // Both ports are reserved on loopback. If a default port is taken, the service supplies
        // another, which is logged and then used. Ports[0] and Ports[1] are read as main and image
        // port, the order in which they were requested.
        var freePortService = Ioc.Resolve<IFreePortService>();
        var freePortReservation =
            freePortService.ReserveLoopbackPorts(DefaultKernelMainPort, DefaultKernelImagePort);
        if (!freePortReservation.Success)
        {
            RLog.Error("Unable to open a TCP port for the Aesthetix Kernel:\n" + freePortReservation.FailureDetails);
            throw new DeviceConnectException(
                AesthetixErrorCodes.E60KernelPortUnavailable,
                "Unable to open a local TCP port for the kernel on the loopback interface (127.0.0.1). " + freePortReservation.FailureDetails,
                ExceptionCategory.InitialisationError);
        }

        foreach (var selection in freePortReservation.Ports)
        {
            if (!selection.IsPreferredPort)
            {
                RLog.Warning(
                    $"Preferred Aesthetix Kernel port {selection.PreferredPort} is unavailable, using system-assigned port {selection.Port} instead. {selection.PreferredPortConflict}");
            }
        }
        KernelMainPort = freePortReservation.Ports[0].Port;
        KernelImagePort = freePortReservation.Ports[1].Port;

        string commandLineParameters;
        // An empty settings path omits the -s argument. Paths are quoted so they may contain
        // spaces.
        if (settingsPath == "")
        {
            if (string.IsNullOrEmpty(kernelLogPath))
                commandLineParameters = $"-p password";
            else
                commandLineParameters = $"-p password -e \"{kernelLogPath}\"";
        }
        else
        {
            if (string.IsNullOrEmpty(logPath))
                commandLineParameters = $"-p password -s \"{settingsPath}\"";
            else
                commandLineParameters = $"-p password -s \"{settingsPath}\" -e \"{kernelLogPath}\"";
        }

        // The kernel is told to listen on exactly the reserved ports, and StartCommunications
        // later connects to those same ports.
        commandLineParameters += $" --bind {KernelAddress}:{KernelMainPort} --bind_live_view {KernelAddress}:{KernelImagePort}";

        // State is reset before launch because the output callbacks can run as soon as the process
        // starts. Stage 3 clears _kernelStarting, and any standard-error line sets _kernelError.
        KernelClosed = false;
        _kernelStarting = true;
        _kernelError = false;
        KernelStage = "Initializing";

        var processesService = Ioc.Resolve<IProcessesService>();
        KernelProcess = processesService.StartProcess(execPathWithName, commandLineParameters, execPath, environmentVariables,
            logProcessStart: true, KernelOutputReceived, KernelErrorOutputReceived
        );

        // KernelProcessExited sets KernelClosed, which makes the wait loop below throw the
        // unexpected-exit error.
        KernelProcess.Exited += KernelProcessExited;

        var deltaTimer = Stopwatch.StartNew();
        var previousKernelStage = "";
        KernelStageChanged?.Invoke(this, KernelStage ?? string.Empty);

        // The loop ends when the kernel prints its stage 3 line or writes to standard error.
        // Exceptions are thrown on cancellation, on process exit, on a standard-error line, or when
        // no stage change happens for 300 seconds.
        while (_kernelStarting && !_kernelError)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                RLog.Info("Aesthetix kernel start-up cancelled, stopping the kernel process.");
                KernelProcess?.Kill();
                KernelClosed = true;
                _kernelStarting = false;
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (KernelClosed || KernelProcess is null || KernelProcess.HasExited)
            {
                RLog.Error("Aesthetix kernel process exited unexpectedly during start-up.");
                throw new DeviceConnectException(AesthetixErrorCodes.E59KernelProcessExited,
                    "The kernel process exited unexpectedly during start-up. The device connection may be unstable. Please reconnect the device and try again.",
                    ExceptionCategory.Hardware);
            }

            // Each stage change restarts the timer, so the limit counts from the last change.
            // Stage 1 at 10 s and stage 2 at 200 s allow waiting until 500 s.
            if (KernelStage != previousKernelStage)
            {
                RLog.Info("Aesthetix Kernel: " + KernelStage);
                previousKernelStage = KernelStage;
                KernelStageChanged?.Invoke(this, KernelStage ?? string.Empty);
                deltaTimer.Restart();
            }

            if (deltaTimer.ElapsedMilliseconds >= 300000)
            {
                RLog.Error($"Kernel start timeout after {deltaTimer.ElapsedMilliseconds}ms.");
                KernelProcess?.Kill();
                throw new DeviceConnectException(AesthetixErrorCodes.E32KernelStartTimeout, "The kernel did not start within the allotted time.", ExceptionCategory.Connectivity);
            }

            await Task.Delay(300);
        }

        deltaTimer.Stop();

        // Reached when a standard-error line ended the loop. Reaching stage 3 leaves the loop with
        // _kernelError false, and the method returns normally.
        if (_kernelError)
        {
            RLog.Error("Aesthetix kernel reported an error during start-up.");
            throw new DeviceConnectException(AesthetixErrorCodes.E59KernelProcessExited,
                "The kernel reported an error during start-up. The device connection may be unstable. Please reconnect the device and try again.",
                ExceptionCategory.Hardware);
        }
    }

    /// <summary>
    /// The license lives under settingsPath/licenses. The copy shipped with the runtime is copied
    /// there when no license exists yet. It replaces an existing license only when it is both newer
    /// and larger. Without a shipped copy, the target is left as it is.
    /// </summary>
    private void PrepareLicenseFile(string settingsPath, string halconRoot)
    {
        var licenseFolder = Path.Combine(settingsPath, "licenses");
        if (!Directory.Exists(licenseFolder))
            Directory.CreateDirectory(licenseFolder);
        _halconLicenseFile = Path.Combine(settingsPath, "licenses", "license_SOLLERA_full.dat");
        var embeddedLicensePath = Path.Combine(halconRoot, "license", "license_SOLLERA_full.dat");
        if (File.Exists(embeddedLicensePath))
        {
            if (File.Exists(_halconLicenseFile))
            {
                // Compare version/date of existing vs embedded license file
                var embedded = new FileInfo(embeddedLicensePath);
                var existing = new FileInfo(_halconLicenseFile);
                // Use last write time or length as a proxy for version/date
                if (embedded.LastWriteTimeUtc > existing.LastWriteTimeUtc && embedded.Length > existing.Length)
                {
                    File.Copy(embeddedLicensePath, _halconLicenseFile, true);
                }
            }
            else
            {
                File.Copy(embeddedLicensePath, _halconLicenseFile, true);
            }
        }
    }

    /// <summary>
    /// Detaches itself, clears KernelProcess and raises KernelStopped. KernelClosed becoming true
    /// is what the start-up loop watches for.
    /// </summary>
    private void KernelProcessExited(object? o, EventArgs eventArgs)
    {
        if (KernelProcess is not null)
        {
            KernelProcess.Exited -= KernelProcessExited;
        }
        KernelClosed = true;
        KernelProcess = null;
        KernelStopped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any non-empty standard-error line while the kernel is open is fatal: the flag ends the
    /// start-up wait with an error and the process is asked to exit. Lines after KernelClosed is
    /// set are ignored, so only the first one triggers the exit.
    /// </summary>
    private void KernelErrorOutputReceived(string? line)
    {
        if (line is null || line.Length == 0 || KernelClosed)
            return;

        RLog.Error("Aesthetix error data received: {line}", line);
        _kernelError = true;
        try
        {
            KernelProcess?.Exit();
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Error while trying to exit kernel process.");
        }

        KernelClosed = true;
    }

    /// <summary>
    /// Stage text is matched by substring on each standard-output line. If one line carries several
    /// markers, the later check wins.
    /// </summary>
    private void KernelOutputReceived(string? line)
    {
        if (line is null)
            return;
        if (line.Contains("STAGE 1")) { KernelStage = "Stage 1: Starting"; }
        if (line.Contains("STAGE 2")) { KernelStage = "Stage 2: Hardware Initialized"; }
        // Clearing _kernelStarting ends the start-up wait loop on its next pass.
        if (line.Contains("STAGE 3 :: COMMS READY"))
        {
            KernelStage = "Stage 3: Communications Ready";
            _kernelStarting = false;
        }
    }
}
