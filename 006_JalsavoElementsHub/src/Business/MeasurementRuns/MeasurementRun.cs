using System.Globalization;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Porter.Business;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>
/// Takes the readings of one measurement run. Every measurement is triggered and collected independently; a
/// failed measurement does not stop the run, readings taken before it are kept. The run ends when a requested
/// amount of readings was taken, when its duration has passed, when it is stopped or when it fails.
/// </summary>
public sealed class MeasurementRun
{
    private const string IncludeAttachmentsParameter = "includeAttachments";

    /// <summary>
    /// Protects the state; commands (<see cref="RequestEnd"/>, <see cref="Interrupt"/>) and the status inquiries
    /// run on other threads.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Cancels the pause between two readings and the recovery when the run is ended or stopped.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    private readonly MeasurementRunContext _context;
    private readonly TimeProvider _time;

    /// <summary>
    /// The device the readings are taken with; <c>null</c> while the run waits for a device to reconnect.
    /// </summary>
    private Device? _device;

    /// <summary>
    /// The resolved request (trigger, parameters); <c>null</c> while the run waits for a device to reconnect.
    /// </summary>
    private ResolvedMeasurementRequest? _request;

    private MeasurementRunStatus _status;
    /// <summary>
    /// The end requested by the operator, if any. It overrules an interruption in every moment: a stop that
    /// arrives while the run waits for the device ends the run at once.
    /// </summary>
    private MeasurementRunEndReason? _requestedEnd;
    /// <summary>
    /// Why the run is interrupted; taken over by the loop at its next step.
    /// </summary>
    private Interruption? _interruption;
    /// <summary>
    /// Wakes the pause between two readings, so an interruption applies at once instead of after the pause.
    /// </summary>
    private CancellationTokenSource _wake = new();
    /// <summary>
    /// Whether the run was reconnected after a failed or timed-out reading and has taken no reading since; a
    /// further failure then does not lead to another recovery.
    /// </summary>
    private bool _reconnectedInStreak;
    private Task _loop = Task.CompletedTask;

    /// <summary>
    /// Why a run is interrupted.
    /// </summary>
    /// <param name="Code">The code of the disturbance; may be empty.</param>
    /// <param name="Announced">Whether the event was already written, so the run is restarted from a stored state.</param>
    private sealed record Interruption(
        MeasurementRunInterruptionReason Reason, string? Code, string? Message, bool Announced = false);

    /// <summary>
    /// Creates a new run that is about to be started.
    /// </summary>
    public MeasurementRun(
        MeasurementRunStatus status, MeasurementRunFolder folder, Device device, ResolvedMeasurementRequest request,
        MeasurementRunContext context)
        : this(status, folder, context)
    {
        _device = device;
        _request = request;
    }

    /// <summary>
    /// Continues a run whose stored state was found after a hub restart. The run starts waiting with a hub
    /// restart interruption; the interruption event is only written when it was not written before.
    /// </summary>
    public static MeasurementRun Resume(
        MeasurementRunStatus status, MeasurementRunFolder folder, MeasurementRunContext context)
    {
        // A stored Waiting state means the interrupted event was already written before the
        // restart; it must not be written or counted twice.
        bool announced = status.State == MeasurementRunState.Waiting;
        MeasurementRun run = new(status with
        {
            State = MeasurementRunState.Waiting,
            ConnectedDeviceIdentifier = null
        }, folder, context);
        run._interruption = new Interruption(
            MeasurementRunInterruptionReason.HubRestart, null, "The Elements Hub was restarted.", announced);
        return run;
    }

    /// <summary>
    /// Creates the run with its folder and state; the constructors fill in the device and the request.
    /// </summary>
    private MeasurementRun(MeasurementRunStatus status, MeasurementRunFolder folder, MeasurementRunContext context)
    {
        _status = status;
        Folder = folder;
        _context = context;
        _time = context.Time;
    }

    /// <summary>
    /// The folder that stores the state, the readings and the events of this run.
    /// </summary>
    public MeasurementRunFolder Folder { get; }

    /// <summary>
    /// The identifier of the run, equal to the name of its folder.
    /// </summary>
    public string Identifier => _status.Identifier;

    /// <summary>
    /// The device the run was started with.
    /// </summary>
    public string DeviceIdentifier => _status.DeviceIdentifier;

    /// <summary>
    /// The device the run takes its readings with now; <c>null</c> while it waits for a device to reconnect.
    /// </summary>
    public string? ConnectedDeviceIdentifier
    {
        get
        {
            lock (_lock)
            {
                return _status.ConnectedDeviceIdentifier;
            }
        }
    }

    /// <summary>
    /// Whether the given device identifier names this run: the device it was started with or the one it took
    /// over after a recovery. Used for the hardware events of the managed device.
    /// </summary>
    public bool Uses(string deviceIdentifier) =>
        string.Equals(DeviceIdentifier, deviceIdentifier, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ConnectedDeviceIdentifier, deviceIdentifier, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the hub restores this run on its own: the run asked for it and a recovery is available; without
    /// it an interruption would wait without end.
    /// </summary>
    public bool AutoResume => _status.Settings.AutoResume && _context.Recovery != null;

    /// <summary>
    /// Is called after the run has ended, with the run itself. The manager takes the run off its active runs.
    /// </summary>
    public event Action<MeasurementRun>? Ended;

    /// <summary>
    /// The current status with the rate of readings per second and the deliveries pending for this run.
    /// </summary>
    public MeasurementRunStatus Status
    {
        get
        {
            lock (_lock)
            {
                return _status with
                {
                    ReadingsPerSecond = RateLocked(),
                    PendingDeliveries = Folder.PendingDeliveries().Count
                };
            }
        }
    }

    /// <summary>
    /// Completes when the run has ended.
    /// </summary>
    public Task Completion => _loop;

    /// <summary>
    /// Starts taking the readings in the background.
    /// </summary>
    public void Start()
    {
        Folder.WriteStatus(_status);
        _loop = Task.Run(Loop);
    }

    /// <summary>
    /// Requests the end of the run; it ends with the given reason. The readings taken so far are kept. A request
    /// when the run has already ended is ignored.
    /// </summary>
    public void RequestEnd(MeasurementRunEndReason reason)
    {
        lock (_lock)
        {
            if (!_status.IsActive)
            {
                return;
            }

            // Only the first requested reason is kept; later requests still move the state to
            // Stopping but do not change why the run ends.
            _requestedEnd ??= reason;
            _status = _status with { State = MeasurementRunState.Stopping };
        }

        // Cancelled outside the lock, since cancellation runs its callbacks synchronously and
        // those may need the lock.
        _cancellation.Cancel();
    }

    /// <summary>
    /// Puts the run into the waiting state until it resumes with a (new) device. The readings taken so far are
    /// kept; an end requested by the operator can still stop the waiting. An interruption that is already
    /// pending is kept.
    /// </summary>
    public void Interrupt(MeasurementRunInterruptionReason reason, string? message)
    {
        CancellationTokenSource wake;
        lock (_lock)
        {
            // A waiting run has no device and no pause to wake; a further interruption would only
            // start a second recovery.
            if (!_status.IsActive || _status.State == MeasurementRunState.Waiting)
            {
                return;
            }

            // The first pending interruption wins; a later one before the loop takes it over is
            // dropped.
            _interruption ??= new Interruption(reason, null, message);
            wake = _wake;
        }

        // Wakes the pause between two readings, so the interruption is taken over at once.
        wake.Cancel();
    }

    /// <summary>
    /// The loop behind <see cref="Start"/>. An interruption leads to a recovery while <see cref="AutoResume"/>,
    /// otherwise the run ends as disconnected.
    /// </summary>
    private async Task Loop()
    {
        MeasurementRunSettings settings = _status.Settings;
        CancellationToken token = _cancellation.Token;
        // The deadline is counted from the stored start, so a run resumed after a restart or a
        // recovery keeps its original end instead of getting a fresh duration.
        DateTimeOffset? deadline = settings.DurationSeconds is { } duration
            ? _status.StartedAt.AddSeconds(duration)
            : null;
        TimeSpan interval = TimeSpan.FromMilliseconds(settings.IntervalMs ?? 0);
        // The first planned start is the run's start time, which already lies in the past, so the
        // first reading is taken without a pause.
        DateTimeOffset nextStart = _status.StartedAt;
        // A hub shutdown leaves a stored state that the next start continues; the end reason is written only
        // when there is nothing to continue.
        string? endMessage = null;
        MeasurementRunEndReason reason;
        try
        {
            while (true)
            {
                if (token.IsCancellationRequested)
                {
                    reason = RequestedEnd();
                    break;
                }

                if (settings.Count is { } count && _status.Readings >= count)
                {
                    reason = MeasurementRunEndReason.Count;
                    break;
                }

                // The deadline is checked against the next planned start as well as the clock, so
                // a reading that could only begin at or after the end is never started. Example:
                // started at 10:00:00 with 60 s duration and a 20 s interval, readings start at 0,
                // 20 and 40 s; the next start of 60 s equals the end, so the run ends as Duration
                // without sitting through the last pause.
                if (deadline is { } end && (_time.GetUtcNow() >= end || nextStart >= end))
                {
                    reason = MeasurementRunEndReason.Duration;
                    break;
                }

                if (TakeInterruption() is { } interruption)
                {
                    if (!AutoResume)
                    {
                        reason = MeasurementRunEndReason.DeviceDisconnected;
                        break;
                    }

                    if (await Recover(interruption, deadline, token) is { } recoveryEnd)
                    {
                        (reason, endMessage) = recoveryEnd;
                        break;
                    }

                    // After a recovery the first reading does not wait for a pause that belonged to the
                    // interrupted state.
                    nextStart = _time.GetUtcNow();
                    continue;
                }

                TimeSpan wait = nextStart - _time.GetUtcNow();
                if (wait > TimeSpan.Zero)
                {
                    using CancellationTokenSource waiting = CancellationTokenSource
                        .CreateLinkedTokenSource(token, WakeToken());
                    // A stop or an interruption ends the wait early.
                    try
                    {
                        await Task.Delay(wait, _time, waiting.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled wait goes back to the top of the loop, where a stop, the
                        // deadline and a pending interruption are checked again before any reading
                        // is taken.
                        continue;
                    }
                }

                // The run ends before its readings fill the disk of the run folders.
                if (FreeBytes(Folder.Path) is { } free && free < _context.MinimumFreeBytes)
                {
                    reason = MeasurementRunEndReason.DiskFull;
                    // Both figures are truncated to whole megabytes, e.g. 1,572,864 free bytes
                    // show as 1 MB.
                    endMessage = $"Only {free / (1024 * 1024)} MB are free on the disk of the run folders; " +
                                 $"at least {_context.MinimumFreeBytes / (1024 * 1024)} MB are kept free.";
                    break;
                }

                // The pause is counted between the starts, so the readings are taken in the given rhythm.
                nextStart = _time.GetUtcNow() + interval;
                if (await TakeReading(settings) is { } failureReason)
                {
                    reason = failureReason;
                    break;
                }
            }
        }
        catch (Exception exception)
        {
            RLog.Error(exception, "Measurement run {Run} ended by an unexpected error.", _status.Identifier);
            reason = MeasurementRunEndReason.Error;
            endMessage = exception.Message;
        }

        // With AutoResume a shutdown leaves the run waiting on disk instead of finishing it, so
        // the next start continues it through Resume.
        if (reason == MeasurementRunEndReason.HubShutdown && AutoResume)
        {
            Suspend();
            return;
        }

        Finish(reason, endMessage);
    }

    /// <summary>
    /// Takes the pending interruption over; the wake is replaced, so an interruption that arrives later wakes
    /// the next pause.
    /// </summary>
    private Interruption? TakeInterruption()
    {
        lock (_lock)
        {
            Interruption? pending = _interruption;
            _interruption = null;
            if (pending != null)
            {
                // The old source may already be cancelled; reusing it would end every following
                // pause at once, so a fresh one is installed whenever an interruption is taken.
                _wake.Dispose();
                _wake = new CancellationTokenSource();
            }

            return pending;
        }
    }

    /// <summary>
    /// The token that wakes the current pause between two readings.
    /// </summary>
    private CancellationToken WakeToken()
    {
        lock (_lock)
        {
            return _wake.Token;
        }
    }

    /// <summary>
    /// Waits until the device is back and takes it over. The waiting state is persisted as soon as the
    /// disturbance is known, so a disturbance that outlasts the process is resumed next start; <c>null</c> when
    /// the run goes on, otherwise the reason and the message it ends with.
    /// </summary>
    private async Task<(MeasurementRunEndReason Reason, string? Message)?> Recover(
        Interruption interruption, DateTimeOffset? deadline, CancellationToken token)
    {
        Device? lost;
        MeasurementRunStatus snapshot;
        lock (_lock)
        {
            // An interruption that was already announced is not counted again.
            _status = _status with
            {
                State = _requestedEnd != null ? MeasurementRunState.Stopping : MeasurementRunState.Waiting,
                ConnectedDeviceIdentifier = null,
                Interruptions = _status.Interruptions + (interruption.Announced ? 0 : 1)
            };
            snapshot = _status;
            lost = _device;
            _device = null;
            _request = null;
        }

        Folder.WriteStatus(snapshot);
        if (!interruption.Announced)
        {
            Folder.AppendEvent("interrupted", new MeasurementRunInterruptedEvent
            {
                Timestamp = _time.GetUtcNow(),
                Reason = interruption.Reason,
                Code = interruption.Code,
                Message = interruption.Message
            });
        }

        RLog.Warning(
            "Measurement run {Run} interrupted ({Reason}: {Message}); waiting for {DeviceClass} {Serial}.",
            snapshot.Identifier, interruption.Reason, interruption.Message ?? "-", snapshot.DeviceClass,
            snapshot.SerialNumber);

        // After a failed or timed-out reading the lost device is released before it is acquired again.
        if (lost != null && interruption.Reason is
                MeasurementRunInterruptionReason.Failures or MeasurementRunInterruptionReason.ReadingTimeout)
        {
            await _context.Recovery!.Release(lost.Identifier);
        }

        // Past deadlines are clamped to zero, so the timer fires at once and the recovery ends as
        // Duration. Without a deadline the timer source never cancels, and only the run's token
        // ends the wait.
        TimeSpan remaining = deadline is { } end ? end - _time.GetUtcNow() : TimeSpan.Zero;
        using CancellationTokenSource timer = deadline.HasValue
            ? new CancellationTokenSource(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, _time)
            : new CancellationTokenSource();
        using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(token, timer.Token);
        Device device;
        ResolvedMeasurementRequest request;
        try
        {
            (device, request) =
                await _context.Recovery!.Reacquire(snapshot, _context.Requested, attempt.Token);
        }
        catch (OperationCanceledException)
        {
            // The end requested by the operator beats the deadline; the wait is what it has interrupted.
            return token.IsCancellationRequested
                ? (RequestedEnd(), null)
                : (MeasurementRunEndReason.Duration, null);
        }
        catch (MeasurementRunResumeRefusedException exception)
        {
            // The device is back but the run cannot take it over.
            return (MeasurementRunEndReason.Error, "The run could not go on with the reconnected device: "
                + exception.Message);
        }

        lock (_lock)
        {
            _device = device;
            _request = request;
            // Set only for recoveries after a failed or timed-out reading; it stops a device that
            // keeps failing from being recovered again and again without a reading in between.
            _reconnectedInStreak = interruption.Reason is
                MeasurementRunInterruptionReason.Failures or MeasurementRunInterruptionReason.ReadingTimeout;
            // The failure streak starts over with the reacquired device.
            _status = _status with
            {
                State = _requestedEnd != null ? MeasurementRunState.Stopping : MeasurementRunState.Running,
                ConnectedDeviceIdentifier = device.Identifier,
                ConsecutiveFailures = 0
            };
            snapshot = _status;
        }

        Folder.WriteStatus(snapshot);
        Folder.AppendEvent("resumed", new MeasurementRunResumedEvent
        {
            Timestamp = _time.GetUtcNow(),
            DeviceIdentifier = device.Identifier
        });
        RLog.Info(
            "Measurement run {Run} resumed with device {Device}.", snapshot.Identifier, device.Identifier);
        return null;
    }

    /// <summary>
    /// Saves the waiting state for the next start after the shutdown of the running application instance.
    /// </summary>
    private void Suspend()
    {
        MeasurementRunStatus snapshot;
        lock (_lock)
        {
            _status = _status with
            {
                State = MeasurementRunState.Waiting,
                ConnectedDeviceIdentifier = null,
                Interruptions = _status.Interruptions + 1,
                ReadingsPerSecond = RateLocked()
            };
            snapshot = _status;
        }

        Folder.WriteStatus(snapshot);
        Folder.AppendEvent("interrupted", new MeasurementRunInterruptedEvent
        {
            Timestamp = _time.GetUtcNow(),
            Reason = MeasurementRunInterruptionReason.HubRestart,
            Message = "The Elements Hub stopped; the run goes on when it is started again."
        });
        Folder.CloseEvents();
        RLog.Info(
            "Measurement run {Run} suspended for the hub shutdown with {Readings} readings; it resumes at the next start.",
            snapshot.Identifier, snapshot.Readings);
        Ended?.Invoke(this);
    }

    /// <summary>
    /// Triggers one measurement, takes the readings, writes the RAE delivery on the disk and adds the event. A
    /// failed measurement becomes a failure event. With <see cref="AutoResume"/> a timeout or a streak of
    /// <see cref="MeasurementRunSettings.MaxConsecutiveFailures"/> failures puts the run into the waiting state,
    /// unless it was just reconnected; otherwise such a streak ends the run. <c>null</c> continues, otherwise
    /// the run ends with the given reason.
    /// </summary>
    private async Task<MeasurementRunEndReason?> TakeReading(MeasurementRunSettings settings)
    {
        long sequence;
        bool keepImage;
        Device device;
        ResolvedMeasurementRequest request;
        lock (_lock)
        {
            // The sequence advances for failed readings too, so sequence numbers are never reused
            // and failures leave gaps between stored deliveries.
            sequence = _status.LastSequence + 1;
            _status = _status with { LastSequence = sequence };
            device = _device!;
            request = _request!;
        }

        // The image decision depends only on the sequence, so it is the same for the same sequence
        // after a resume.
        keepImage = settings.Images.KeepsImageOf(sequence);
        try
        {
            MeasurementComponent component = await Measure(device, request, ParametersFor(request, keepImage));
            // The device time is preferred; the hub clock is the last resort when the component
            // carries no time at all.
            DateTimeOffset timestamp = component.SourceTimestamp ?? component.Timestamp ?? _time.GetUtcNow();
            if (!keepImage)
            {
                // Files are removed before the values are collected and before the export, so
                // neither the events nor the delivery contain them.
                RemoveFiles(component);
            }

            List<MeasurementRunValue> values = Values(component);
            // The sequence is padded to eight digits, e.g. run "A1" with sequence 42 gives
            // "A1-00000042"; larger sequences simply grow longer.
            string sourceIdentifier = _status.Identifier + "-" + sequence.ToString("D8", CultureInfo.InvariantCulture);
            component.SourceIdentifier = sourceIdentifier;
            MeasurementComponentMetaTuple tuple = new()
            {
                Meta = new MeasurementMeta
                {
                    SourceIdentifier = sourceIdentifier,
                    Timestamp = timestamp,
                    SourceTimestamp = component.SourceTimestamp,
                    Index = (int)Math.Min(sequence, int.MaxValue),
                    GroupIdentifier = _status.Identifier,
                    GroupLabel = settings.Meta.Name,
                    Batch = settings.Meta.Batch,
                    Tags = settings.Meta.Tags
                },
                Component = component
            };
            byte[] delivery = await Export(tuple, keepImage);
            // The reading is counted only after its delivery is on disk; a failed write goes to
            // the failure branch and raises the failure count instead.
            Folder.WriteDelivery(sequence, delivery);
            lock (_lock)
            {
                _status = _status with { Readings = _status.Readings + 1, ConsecutiveFailures = 0 };
                _reconnectedInStreak = false;
            }

            Folder.AppendEvent("reading", new MeasurementRunReadingEvent
            {
                Sequence = sequence,
                Timestamp = timestamp,
                Values = values,
                HasImage = keepImage && HasFiles(component),
                Size = delivery.Length
            });
            return null;
        }
        catch (Exception exception)
        {
            MeasurementRunError error = new(ErrorCodeOf(exception), exception.Message);
            int consecutive;
            lock (_lock)
            {
                consecutive = _status.ConsecutiveFailures + 1;
                _status = _status with
                {
                    Failures = _status.Failures + 1,
                    ConsecutiveFailures = consecutive,
                    LastError = error
                };
            }

            RLog.Warning(
                "Measurement run {Run}: reading {Sequence} failed ({Code}: {Message}).",
                _status.Identifier, sequence, error.Code, error.Message);
            Folder.AppendEvent("failure", new MeasurementRunFailureEvent
            {
                Sequence = sequence,
                Timestamp = _time.GetUtcNow(),
                Code = error.Code,
                Message = error.Message,
                ConsecutiveFailures = consecutive
            });
            bool timedOut = exception is MeasurementRunReadingTimeoutException;
            bool streakExceeded = consecutive >= settings.MaxConsecutiveFailures;
            // After a recovery with no reading since, a further timeout or streak does not start
            // another recovery; it falls through and ends the run only when the streak is reached.
            if (AutoResume && (timedOut || streakExceeded) && !_reconnectedInStreak)
            {
                // The device is not delivering; the run waits for it to come back before it is asked again
                // instead of ending.
                lock (_lock)
                {
                    _interruption ??= new Interruption(
                        timedOut
                            ? MeasurementRunInterruptionReason.ReadingTimeout
                            : MeasurementRunInterruptionReason.Failures,
                        error.Code, error.Message);
                }

                // The run goes on; the loop takes the interruption over at its next step, before
                // any further reading.
                return null;
            }

            // A failure streak that cannot be recovered ends the run.
            return streakExceeded
                ? MeasurementRunEndReason.Failures
                : null;
        }
    }

    /// <summary>
    /// Triggers one measurement of a device without an operator at the terminal. Only one measurement runs on a
    /// device at a time - a second operation started in between would abort it with E27 -, therefore an
    /// operator measurement waits until the run has collected the current reading.
    /// </summary>
    private async Task<MeasurementComponent> Measure(
        Device device, ResolvedMeasurementRequest request, List<DeviceOperationParameter> parameters)
    {
        // The run waits for the device like an operator trigger does.
        IDisposable gate = await _context.Gate.Enter(device, CancellationToken.None);
        Task<MeasurementComponent> measuring;
        try
        {
            // The SDK makes the trigger ready, sends it and collects the required event, the image at will.
            measuring = _context.Commands.ExecuteMeasurement(device, request.Trigger.Identifier, parameters);
            // A zero or infinite timeout waits for the measurement without limit.
            if (_context.ReadingTimeout > TimeSpan.Zero && _context.ReadingTimeout != Timeout.InfiniteTimeSpan)
            {
                using CancellationTokenSource timer = new();
                Task first = await Task.WhenAny(measuring, Task.Delay(_context.ReadingTimeout, _time, timer.Token));
                // Stops the timeout delay once the measurement won, so no timer stays pending for
                // the rest of the timeout.
                timer.Cancel();
                if (!ReferenceEquals(first, measuring))
                {
                    // A stalled device may deliver the reading long after the measurement timed out; observing
                    // the abandoned task keeps this late failure off the unobserved task error channel.
                    _ = measuring.ContinueWith(
                        abandoned => abandoned.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    throw new MeasurementRunReadingTimeoutException(_context.ReadingTimeout);
                }
            }

            // Awaited again to take over the result or rethrow the failure of the measurement.
            return await measuring;
        }
        finally
        {
            gate.Dispose();
        }
    }

    /// <summary>
    /// The run parameters of a measurement; a trigger that knows the attachment parameter gets it set to the
    /// keep image decision. Steps without the attachment parameter receive no flag.
    /// </summary>
    private static List<DeviceOperationParameter> ParametersFor(ResolvedMeasurementRequest request, bool keepImage)
    {
        bool includesFlag = request.Trigger.Parameters?.Any(parameter =>
            string.Equals(parameter.Key, IncludeAttachmentsParameter, StringComparison.OrdinalIgnoreCase)) == true;
        if (!includesFlag)
        {
            // A copy, so the list passed to the device never shares storage with the request.
            return request.Parameters.ToList();
        }

        // An attachment flag already in the request is replaced, so the device gets exactly one,
        // set to the image decision.
        return request.Parameters
            .Where(parameter => !string.Equals(parameter.Key, IncludeAttachmentsParameter, StringComparison.OrdinalIgnoreCase))
            .Append(new DeviceOperationParameter { Key = IncludeAttachmentsParameter, Value = keepImage })
            .ToList();
    }

    /// <summary>
    /// Writes the reading as RAE package into a memory stream; it covers the measurement group with its meta and
    /// the recorded attachments.
    /// </summary>
    private static async Task<byte[]> Export(MeasurementComponentMetaTuple tuple, bool includeFiles)
    {
        // Attachments are only written when the image is kept.
        RaeBinaryExportOptions options = new()
        {
            Language = "en-US",
            IncludeFiles = includeFiles,
            CompressionLevel = ExportCompressionLevel.SmallestSize
        };
        (IEnumerable<ExportResult> results, byte[] rae) = await new RaeFileExporter()
            .ExportMeasurementsToByteArray(new[] { tuple }, options);
        // Any failed result fails the whole reading; the caller turns it into a failure event.
        ExportResult? failure = results.FirstOrDefault(result => !result.Successful);
        if (failure != null)
        {
            throw new InvalidOperationException("The reading could not be written as RAE: " + failure.Exception?.Message,
                failure.Exception);
        }

        return rae;
    }

    /// <summary>
    /// The numeric values of the reading for the events, in pre order; a value without a name is named by its
    /// source identifier, the first value of a name counts.
    /// </summary>
    private static List<MeasurementRunValue> Values(MeasurementComponent component)
    {
        List<MeasurementRunValue> values = new();
        // Names are compared case-sensitively; the first value in pre order keeps a name and later
        // duplicates are dropped.
        HashSet<string> names = new(StringComparer.Ordinal);
        void Collect(MeasurementComponent current)
        {
            // Components without a name and without a source identifier, or without a plain
            // number, are skipped, but their children are still visited.
            if (current.Type == MeasurementTypes.Value &&
                (current.Name ?? current.SourceIdentifier) is { } name &&
                Number(current.Data?.Value) is { } value &&
                names.Add(name))
            {
                values.Add(new MeasurementRunValue(name, value, current.SourceIdentifier));
            }

            foreach (MeasurementComponent child in current.Components ?? new List<MeasurementComponent>())
            {
                Collect(child);
            }
        }

        Collect(component);
        return values;
    }

    /// <summary>
    /// The value as double value when the measurement delivers a plain finite number; enum values, strings and
    /// absent values are left out.
    /// </summary>
    private static double? Number(object? value) => value switch
    {
        double number when double.IsFinite(number) => number,
        float number when float.IsFinite(number) => number,
        decimal number => (double)number,
        int number => number,
        long number => number,
        short number => number,
        _ => null
    };

    /// <summary>
    /// The free bytes on the disk of the given path; <c>null</c> when the disk can not be determined (network
    /// path, missing privilege), so the run is never ended over a check that could not run.
    /// </summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            // The root of the full path selects the drive, so relative run folders are measured on
            // the disk they actually lie on.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Image and file components of the reading: single files and video recordings, which the image decision
    /// drops together.
    /// </summary>
    private static bool IsFile(MeasurementComponent component) =>
        component.Type is MeasurementTypes.Image or MeasurementTypes.Video ||
        component.Data is FileBinaryData or FileReferenceData;

    /// <summary>
    /// Removes the images and video recordings of the reading together with all their attachments; only numeric
    /// values and measurements remain.
    /// </summary>
    private static void RemoveFiles(MeasurementComponent component)
    {
        if (component.Components == null)
        {
            return;
        }

        // Files are removed before recursing, so removed components and their children are never
        // visited.
        component.Components.RemoveAll(IsFile);
        foreach (MeasurementComponent child in component.Components)
        {
            RemoveFiles(child);
        }
    }

    /// <summary>
    /// Whether the reading delivers an image or a file component.
    /// </summary>
    private static bool HasFiles(MeasurementComponent component) =>
        IsFile(component) ||
        component.Components?.Any(HasFiles) == true;

    /// <summary>
    /// The code of a failure for the events; the device interface delivers a device error code.
    /// </summary>
    private static string ErrorCodeOf(Exception exception) => exception switch
    {
        DeviceException device => device.ErrorCode,
        MeasurementRunReadingTimeoutException => "E92",
        _ => exception.GetType().Name
    };

    /// <summary>
    /// The end requested by the operator resp. the unspecified end of a started stop.
    /// </summary>
    private MeasurementRunEndReason RequestedEnd()
    {
        lock (_lock)
        {
            return _requestedEnd ?? MeasurementRunEndReason.Stopped;
        }
    }

    /// <summary>
    /// Records the end of the run in the state and the events; completed and failed runs stay readable.
    /// </summary>
    private void Finish(MeasurementRunEndReason reason, string? message)
    {
        MeasurementRunStatus snapshot;
        lock (_lock)
        {
            // Count and Duration mean the run reached its goal; every other reason that is no stop
            // marks the run as failed.
            MeasurementRunState state = reason switch
            {
                MeasurementRunEndReason.Count or MeasurementRunEndReason.Duration => MeasurementRunState.Completed,
                MeasurementRunEndReason.Stopped or MeasurementRunEndReason.HubShutdown => MeasurementRunState.Stopped,
                _ => MeasurementRunState.Failed
            };
            _status = _status with
            {
                State = state,
                EndReason = reason,
                EndedAt = _time.GetUtcNow(),
                LastError = message != null ? new MeasurementRunError("Error", message) : _status.LastError
            };
            // The rate is taken after EndedAt is set, so the stored rate stays fixed to the run's
            // length instead of dropping as time goes on.
            _status = _status with { ReadingsPerSecond = RateLocked() };
            snapshot = _status with { PendingDeliveries = Folder.PendingDeliveries().Count };
        }

        Folder.WriteStatus(snapshot);
        // The end event is written before the events are closed; after closing, nothing more is
        // appended.
        Folder.AppendEvent("end", snapshot);
        Folder.CloseEvents();
        RLog.Info(
            "Measurement run {Run} on {Device} ended: {Reason}, {Readings} readings, {Failures} failures.",
            snapshot.Identifier, snapshot.DeviceIdentifier, reason, snapshot.Readings, snapshot.Failures);
        // Raised only after the state and events are written, so the manager never drops a run
        // whose end is not on disk.
        Ended?.Invoke(this);
    }

    /// <summary>
    /// The readings per second over the running run.
    /// </summary>
    private double RateLocked()
    {
        DateTimeOffset end = _status.EndedAt ?? _time.GetUtcNow();
        double seconds = (end - _status.StartedAt).TotalSeconds;
        // Example: 30 readings in 12 s give 2.5. A run with no elapsed time reports 0 instead of
        // dividing by zero.
        return seconds > 0 ? Math.Round(_status.Readings / seconds, 3) : 0;
    }
}
