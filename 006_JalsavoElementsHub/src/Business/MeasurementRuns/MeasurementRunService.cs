/*
 * Manages continuous measurement runs, each kept as its own folder under a root directory. All
 * known folders are tracked in _folders and running runs in _active, both keyed case-insensitively
 * by run identifier. The constructor reads settings, loads existing folders (resuming or closing
 * runs left active), reacts to device disconnects, registers shutdown handling and starts a
 * cleanup timer that fires at once and then hourly. Start checks the request, disk space, device,
 * licence and resolved measurement before it creates the folder and run under a lock; a run's
 * Ended event removes it from _active while its folder stays. Query and delivery methods first use
 * Get to confirm the run belongs to the device, then act on its folder.
 */
using System.Collections.Concurrent;
using System.Net;
using AutomaticInterface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Business.Licensing;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Licensing;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCommands;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>
/// Carries a continuous measurement run: backlog of events in a folder per identifier.
/// </summary>
[GenerateAutomaticInterface]
public sealed class MeasurementRunService : IMeasurementRunService, IDisposable
{
    /// <summary>Folder in which measurement runs are kept.</summary>
    public const string DirectorySetting = "MeasurementRuns:Directory";

    /// <summary>Days after which ended measurement runs are deleted.</summary>
    public const string RetentionDaysSetting = "MeasurementRuns:RetentionDays";

    /// <summary>Disk space [MB] that a run needs free while it is recording.</summary>
    public const string MinimumFreeDiskMbSetting = "MeasurementRuns:MinimumFreeDiskMb";

    /// <summary>Timeout [s] for one reading.</summary>
    public const string ReadingTimeoutSecondsSetting = "MeasurementRuns:ReadingTimeoutSeconds";

    /// <summary>
    /// The timer's due time is zero, so CleanUp also runs once right away, then again every hour.
    /// </summary>
    private static readonly TimeSpan CleanUpInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// The total time shutdown waits for all runs together; runs still going after that are not
    /// waited for.
    /// </summary>
    private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(5);

    private readonly IDevicesService _devices;
    private readonly IDevicesCommandsService _commands;
    private readonly IDeviceMeasurementGate _gate;
    private readonly IMeasurementRequestResolver _resolver;
    private readonly ILicenceService _licences;
    private readonly IMeasurementRunRecovery _recovery;
    private readonly TimeProvider _time;
    /// <summary>
    /// Makes the busy check and the registration in Start one step, so two concurrent starts for
    /// one device cannot both pass the check.
    /// </summary>
    private readonly object _startLock = new();
    /// <summary>
    /// Keeps timer ticks and direct CleanUp calls from walking and deleting folders at the same
    /// time.
    /// </summary>
    private readonly object _cleanUpLock = new();
    /// <summary>
    /// Every loaded or created run folder, active or ended; entries leave only when CleanUp deletes
    /// a folder.
    /// </summary>
    private readonly ConcurrentDictionary<string, MeasurementRunFolder> _folders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only runs that have not ended; OnRunEnded removes them, and the folders stay in _folders.
    /// </summary>
    private readonly ConcurrentDictionary<string, MeasurementRun> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly TimeSpan _retention;
    private readonly long _minimumFreeBytes;
    private readonly TimeSpan _readingTimeout;
    private readonly ITimer _cleanUpTimer;

    public MeasurementRunService(
        IDevicesService devices,
        IDevicesCommandsService commands,
        IDeviceMeasurementGate gate,
        IMeasurementRequestResolver resolver,
        ILicenceService licences,
        IMeasurementRunRecovery recovery,
        IConfiguration configuration,
        IHostApplicationLifetime lifetime)
        : this(devices, commands, gate, resolver, licences, recovery, configuration, lifetime, TimeProvider.System) { }

    public MeasurementRunService(
        IDevicesService devices,
        IDevicesCommandsService commands,
        IDeviceMeasurementGate gate,
        IMeasurementRequestResolver resolver,
        ILicenceService licences,
        IMeasurementRunRecovery recovery,
        IConfiguration configuration,
        IHostApplicationLifetime lifetime,
        TimeProvider time)
    {
        _devices = devices;
        _commands = commands;
        _gate = gate;
        _resolver = resolver;
        _licences = licences;
        _recovery = recovery;
        _time = time;

        // A missing or empty setting falls back to a MeasurementRuns folder under the local app
        // data path.
        var configured = configuration[DirectorySetting];
        Root = string.IsNullOrEmpty(configured)
            ? Path.Combine(AppService.LocalAppData, "MeasurementRuns")
            : configured;
        // Defaults: retention 30 days, free space 2048 MB (2048 * 1024 * 1024 = 2,147,483,648
        // bytes), reading timeout 60 s.
        _retention = TimeSpan.FromDays(configuration.GetValue(RetentionDaysSetting, 30));
        _minimumFreeBytes = MegabytesToBytes(configuration.GetValue(MinimumFreeDiskMbSetting, 2048L));
        _readingTimeout = TimeSpan.FromSeconds(configuration.GetValue(ReadingTimeoutSecondsSetting, 60.0));

        // The root must exist before LoadFolders enumerates it; an existing directory is left as
        // it is.
        Directory.CreateDirectory(Root);
        LoadFolders();

        // An unplugged device must never block the hub: the run either waits for the device
        // again (auto resume) or ends with the reason device-disconnected.
        _devices.DeviceDisconnected += OnDeviceDisconnected;
        // Ends every active run when the host starts stopping.
        lifetime.ApplicationStopping.Register(EndAllForShutdown);
        // CleanUp catches its own exceptions, so a failure on a timer tick is logged and not
        // thrown.
        _cleanUpTimer = time.CreateTimer(_ => CleanUp(), null, TimeSpan.Zero, CleanUpInterval);
    }

    public string Root { get; }

    /// <summary>
    /// Checks run from cheap to costly: settings, disk, device, licence, then the async resolver.
    /// Every refusal returns a null status with a refusal; success returns the run's status with no
    /// refusal.
    /// </summary>
    public async Task<(MeasurementRunStatus? Status, MeasurementRequestRefusal? Refusal)> Start(string deviceId, MeasurementRunSettings settings)
    {
        var validation = Validate(settings);
        if (validation != null)
        {
            return Refuse(HttpStatusCode.BadRequest, ErrorCodes.E90MeasurementRunRequestInvalid, validation);
        }
        // A null result from FreeBytes skips the check. Example: 1,500 MB free against the 2048 MB
        // default refuses with 507; the message truncates to whole MB.
        var requiredFree = MinimumFreeBytes(settings);
        if (MeasurementRun.FreeBytes(Root) is { } free && free < requiredFree)
        {
            return Refuse(HttpStatusCode.InsufficientStorage, ErrorCodes.E91MeasurementRunDiskFull, $"Only {free / 1048576L} MB are free on the disk of the run folders ({Root}); a run needs at least {requiredFree / 1048576L} MB.");
        }
        // Device identifiers are lowercased before lookup and in the message.
        var device = _devices.GetConnectedDevice(deviceId.ToLowerInvariant());
        if (device == null)
        {
            return Refuse(HttpStatusCode.NotFound, ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{deviceId.ToLowerInvariant()}\" not found.");
        }
        // Device classes ending in "-mock" skip the licence check.
        if (!IsMock(device.DeviceClass))
        {
            var status = _licences.GetModuleStatus(HubModuleIds.ContinuousMeasurement, device);
            // A null licence status does not refuse; only a status that says unlicensed does.
            if (status is { IsLicensed: false })
            {
                return Refuse(HttpStatusCode.Forbidden, ErrorCodes.E88MeasurementRunNotLicensed, $"Continuous measurement is not licensed for the device \"{device.Identifier}\" ({status.Reason}).");
            }
        }
        // Runs before the lock, because a C# lock cannot span an await.
        var (resolved, refusal) = await _resolver.Resolve(device, settings.MeasurementKey, settings.ProfileId, settings.Parameters);
        if (refusal != null)
        {
            return (null, refusal);
        }
        MeasurementRun run;
        lock (_startLock)
        {
            // Only runs whose status is still active count as busy.
            var existing = GetActiveRun(device.Identifier);
            if (existing != null)
            {
                return Refuse(HttpStatusCode.Conflict, ErrorCodes.E86DeviceBusyWithMeasurementRun, $"The device \"{device.Identifier}\" is busy with the continuous measurement run \"{existing.Identifier}\". Stop it first.");
            }
            // Lowercased run-yyyyMMdd-HHmmss-unique id; GetUtcNow is read again for StartedAt, so
            // the two times may differ slightly.
            var identifier = $"run-{_time.GetUtcNow():yyyyMMdd-HHmmss}-{IdHelpers.GetUniqueId()}".ToLowerInvariant();
            var folder = MeasurementRunFolder.Create(Root, identifier);
            var status = new MeasurementRunStatus
            {
                Identifier = identifier,
                DeviceIdentifier = device.Identifier,
                DeviceClass = device.DeviceClass,
                SerialNumber = device.SerialNumber,
                Settings = settings with { MeasurementKey = resolved.Trigger.Identifier, Parameters = resolved.Parameters },
                State = MeasurementRunState.Running,
                StartedAt = _time.GetUtcNow(),
                ConnectedDeviceIdentifier = device.Identifier
            };
            // The folder keeps the requested parameters, not the resolved ones in Settings;
            // LoadFolders reads them back as the requested list when a run resumes.
            folder.WriteParameters(settings.Parameters);
            run = new MeasurementRun(status, folder, device, resolved, Context(settings, settings.Parameters));
            // The handler and both dictionary entries are set before Start, so a run that ends at
            // once is still removed from _active and not left behind.
            run.Ended += OnRunEnded;
            _folders[identifier] = folder;
            _active[identifier] = run;
            run.Start();
        }
        RLog.Info("Measurement run {Run} started on {Device} ({DeviceClass} {Serial}).", run.Identifier, device.Identifier, device.DeviceClass, device.SerialNumber);
        return (run.Status, null);
    }

    /// <summary>
    /// Returns the first active status among runs that use the device, or null.
    /// </summary>
    public MeasurementRunStatus? GetActiveRun(string deviceIdentifier)
        => _active.Values.Where(run => run.Uses(deviceIdentifier)).Select(run => run.Status).FirstOrDefault(status => status.IsActive);

    /// <summary>
    /// Each folder goes through Get, so only runs of this device appear, newest first; active runs
    /// give live status and others are read from disk.
    /// </summary>
    public IReadOnlyList<MeasurementRunStatus> List(string deviceId)
        => _folders.Keys.Select(identifier => Get(deviceId, identifier)).OfType<MeasurementRunStatus>().OrderByDescending(status => status.StartedAt).ToList();

    public MeasurementRunStatus? Get(string deviceId, string runId)
    {
        // An active run wins; if it belongs to another device the result is null without looking
        // at the folder.
        if (_active.TryGetValue(runId, out var run))
        {
            return run.Uses(deviceId) ? run.Status : null;
        }
        // For runs not active, the stored status is returned with PendingDeliveries recounted from
        // the folder.
        return _folders.TryGetValue(runId, out var folder)
            && folder.ReadStatus() is { } status
            && Matches(status, deviceId)
                ? status with { PendingDeliveries = folder.PendingDeliveries().Count }
                : null;
    }

    /// <summary>
    /// For an active run of this device, an end is requested and its status is returned at once;
    /// otherwise the stored status comes back unchanged, or null.
    /// </summary>
    public MeasurementRunStatus? Stop(string deviceId, string runId)
    {
        if (_active.TryGetValue(runId, out var run) && run.Uses(deviceId))
        {
            run.RequestEnd(MeasurementRunEndReason.Stopped);
            return run.Status;
        }
        return Get(deviceId, runId);
    }

    public IAsyncEnumerable<StoredMeasurementRunEvent>? ReadEvents(string deviceId, string runId, long afterId, CancellationToken cancellationToken)
    {
        // Get checks that the run exists and belongs to the device; null means unknown or foreign.
        return Get(deviceId, runId) == null || !_folders.TryGetValue(runId, out var folder) ? null : folder.ReadEvents(afterId, cancellationToken);
    }

    public IReadOnlyList<long>? PendingDeliveries(string deviceId, string runId)
    {
        return Get(deviceId, runId) == null || !_folders.TryGetValue(runId, out var folder) ? null : folder.PendingDeliveries();
    }

    public byte[]? GetDelivery(string deviceId, string runId, long sequence)
    {
        return Get(deviceId, runId) == null || !_folders.TryGetValue(runId, out var folder) ? null : folder.ReadDelivery(sequence);
    }

    /// <summary>
    /// False when the run is unknown, belongs to another device, or DeleteDelivery reports false.
    /// </summary>
    public bool ConfirmDelivery(string deviceId, string runId, long sequence)
    {
        return Get(deviceId, runId) != null && _folders.TryGetValue(runId, out var folder) && folder.DeleteDelivery(sequence);
    }

    /// <summary>Deletes ended runs after the retention period.</summary>
    public void CleanUp()
    {
        lock (_cleanUpLock)
        {
            try
            {
                CleanUpLocked();
            }
            catch (Exception exception)
            {
                RLog.Warning("Cleaning up the measurement run folders failed: {Message}", exception.Message);
            }
        }
    }

    private void CleanUpLocked()
    {
        // Example: with 30 days of retention, a run that ended 31 days ago is past the cutoff.
        var cutoff = _time.GetUtcNow() - _retention;
        // ConcurrentDictionary allows removing entries while it is enumerated.
        foreach (var (identifier, folder) in _folders)
        {
            if (_active.ContainsKey(identifier))
            {
                continue;
            }
            var status = folder.ReadStatus();
            // Runs with no EndedAt, or with deliveries still pending, are kept whatever their age.
            if (status?.EndedAt is { } endedAt && endedAt <= cutoff && folder.PendingDeliveries().Count <= 0)
            {
                try
                {
                    folder.Delete();
                    // The entry leaves the map only after deletion succeeds; a failed delete keeps
                    // it for the next tick.
                    _folders.TryRemove(identifier, out _);
                    RLog.Info("Measurement run {Run} removed after the retention period.", identifier);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    RLog.Warning("Measurement run folder {Folder} could not be removed: {Message}", folder.Path, exception.Message);
                }
            }
        }
    }

    /// <summary>
    /// Stops the timer and the disconnect handling; active runs are not ended here.
    /// </summary>
    public void Dispose()
    {
        _devices.DeviceDisconnected -= OnDeviceDisconnected;
        _cleanUpTimer.Dispose();
    }

    /// <summary>
    /// Rules are checked in order and the first broken one's message is returned; null means valid.
    /// For everyNth images an N of 0 or no N at all is refused.
    /// </summary>
    private static string? Validate(MeasurementRunSettings settings)
    {
        if (settings is { Count: < 1 })
        {
            return "count must be at least 1.";
        }
        if (settings is { DurationSeconds: <= 0.0 })
        {
            return "durationSeconds must be greater than 0.";
        }
        if (settings is { IntervalMs: < 0 })
        {
            return "intervalMs must not be negative.";
        }
        if (settings is { MaxConsecutiveFailures: < 1 })
        {
            return "maxConsecutiveFailures must be at least 1.";
        }
        if (settings is { MinimumFreeDiskMb: < 0 })
        {
            return "minimumFreeDiskMb must not be negative.";
        }
        if (settings is { Images: { Mode: MeasurementRunImageMode.EveryNth, N: < 1 or null } })
        {
            return "images.n must be at least 1 for mode everyNth.";
        }
        return string.IsNullOrWhiteSpace(settings.MeasurementKey) ? "measurementKey must not be empty." : null;
    }

    /// <summary>
    /// Case-insensitive suffix check.
    /// </summary>
    private static bool IsMock(string deviceClass) => deviceClass.EndsWith("-mock", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A stored run matches either the device it started on or the device it is connected to.
    /// </summary>
    private static bool Matches(MeasurementRunStatus status, string deviceId)
        => string.Equals(status.DeviceIdentifier, deviceId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(status.ConnectedDeviceIdentifier, deviceId, StringComparison.OrdinalIgnoreCase);

    private static long MegabytesToBytes(long megabytes) => megabytes * 1024 * 1024;
    /// <summary>
    /// A per-run MinimumFreeDiskMb overrides the setting: 500 gives 524,288,000 bytes; 0 passes
    /// validation and removes the limit, since free space is never below 0.
    /// </summary>
    private long MinimumFreeBytes(MeasurementRunSettings settings) => settings.MinimumFreeDiskMb is { } megabytes ? MegabytesToBytes(megabytes) : _minimumFreeBytes;

    /// <summary>
    /// Combines shared services with the requested parameters, this run's free-space threshold and
    /// the common reading timeout.
    /// </summary>
    private MeasurementRunContext Context(MeasurementRunSettings settings, IReadOnlyList<DeviceOperationParameter>? requested)
        => new(_commands, _gate, _recovery, requested, _time, MinimumFreeBytes(settings), _readingTimeout);

    private static (MeasurementRunStatus? Status, MeasurementRequestRefusal? Refusal) Refuse(HttpStatusCode status, ErrorCodes code, string message) => (null, new MeasurementRequestRefusal(status, code, message));

    /// <summary>
    /// Folders with no readable status are skipped and not tracked. Active runs with auto resume
    /// restart; other active runs are closed as stopped by hub shutdown.
    /// </summary>
    private void LoadFolders()
    {
        foreach (var path in Directory.EnumerateDirectories(Root))
        {
            try
            {
                var folder = MeasurementRunFolder.Open(path);
                var status = folder.ReadStatus();
                if (status == null)
                {
                    continue;
                }
                if (status.IsActive && status.Settings.AutoResume)
                {
                    // Counters are rebuilt from the event log, and consecutive failures start
                    // again at zero.
                    var (readings, failures, lastSequence) = folder.CountEvents();
                    var resumed = status with { Readings = readings, Failures = failures, LastSequence = lastSequence, ConsecutiveFailures = 0 };
                    var run = MeasurementRun.Resume(resumed, folder, Context(resumed.Settings, folder.ReadParameters()));
                    run.Ended += OnRunEnded;
                    _folders[folder.Identifier] = folder;
                    _active[folder.Identifier] = run;
                    run.Start();
                    RLog.Info("Measurement run {Run} of an earlier hub session resumes; it waits for {DeviceClass} {Serial}.", status.Identifier, status.DeviceClass, status.SerialNumber);
                    continue;
                }
                if (status.IsActive)
                {
                    var (readings, failures, lastSequence) = folder.CountEvents();
                    // EndedAt is taken from the run directory's last write time.
                    var ended = status with { State = MeasurementRunState.Stopped, EndReason = MeasurementRunEndReason.HubShutdown, EndedAt = File.GetLastWriteTimeUtc(path), Readings = readings, Failures = failures, LastSequence = lastSequence };
                    // Status is written first, then the end event is appended, and the event log
                    // is closed.
                    folder.WriteStatus(ended);
                    folder.AppendEvent("end", ended);
                    folder.CloseEvents();
                    RLog.Warning("Measurement run {Run} was still running when the hub stopped; closed with {Readings} readings.", status.Identifier, readings);
                }
                // Ended and closed runs are tracked so that List, Get and CleanUp see them.
                _folders[folder.Identifier] = folder;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An IO or access error skips only this folder; other exceptions leave the
                // constructor.
                RLog.Warning("Measurement run folder {Folder} could not be read: {Message}", path, exception.Message);
            }
        }
    }

    private void OnRunEnded(MeasurementRun run)
    {
        // Detaches from the run so it is handled once; its folder stays in _folders.
        run.Ended -= OnRunEnded;
        _active.TryRemove(run.Identifier, out _);
    }

    private void OnDeviceDisconnected(object? sender, string deviceIdentifier)
    {
        // Matches only the connected device id; ToList takes a snapshot so removals from _active
        // during the loop do not disturb it.
        foreach (var run in _active.Values.Where(run => string.Equals(run.ConnectedDeviceIdentifier, deviceIdentifier, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // Auto-resume runs are interrupted to wait for the device; others end with
            // device-disconnected.
            if (run.AutoResume)
            {
                run.Interrupt(MeasurementRunInterruptionReason.DeviceDisconnected, $"The device \"{deviceIdentifier}\" was disconnected.");
            }
            else
            {
                run.RequestEnd(MeasurementRunEndReason.DeviceDisconnected);
            }
        }
    }

    private void EndAllForShutdown()
    {
        // Takes a snapshot so runs that end and leave _active still have their completion awaited.
        var runs = _active.Values.ToList();
        foreach (var run in runs)
        {
            run.RequestEnd(MeasurementRunEndReason.HubShutdown);
        }
        // Blocks the stopping callback for at most ShutdownWait across all runs together.
        Task.WaitAll(runs.Select(run => run.Completion).ToArray(), ShutdownWait);
    }
}
