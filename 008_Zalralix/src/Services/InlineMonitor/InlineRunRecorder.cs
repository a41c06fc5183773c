using System.Collections.Concurrent;
using System.Threading.Tasks;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Zalralix.Services.InlineMonitor;

/// <summary>
/// The place for every run that records into an inline table in the open database.
///
/// The recorder starts a run on the hub, creates the table and starts following the event feed, all
/// registered with the work-in-progress counter so that closing the database waits for the last
/// reading. Every reading is fetched from the hub individually and stored in the run's table; a run
/// that finished in the hub's memory is caught up afterwards. Runs that were recording when the
/// database was last closed find their readings still on the hub and are recorded again on the next start.
///
/// Several runs can record at once, possibly every device of the hub.
/// </summary>
public sealed class InlineRunRecorder
{
    /// <summary>The writer tag of every table created here.</summary>
    public const string ManagedBy = "Inline monitor";

    /// <summary>The readings transferred per run at a time.</summary>
    private const int DeliveryBatch = 100;

    /// <summary>
    /// At most six fetches or confirmations run at once per batch, so one hundred readings take
    /// about seventeen rounds of six.
    /// </summary>
    private static readonly ParallelOptions Transfers = new() { MaxDegreeOfParallelism = 6 };
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly IHubRunService hub;
    private readonly IMeasurementService measurements;
    private readonly IComparisonService comparisons;
    private readonly IInlineMonitorStore store;
    private readonly InlineRunRegistry registry;
    private readonly ConcurrentDictionary<string, Recording> _recordings = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _resumeGate = new(1, 1);

    public InlineRunRecorder(IHubRunService hub, IMeasurementService measurements,
        IComparisonService comparisons, IInlineMonitorStore store, InlineRunRegistry registry)
    {
        this.hub = hub;
        this.measurements = measurements;
        this.comparisons = comparisons;
        this.store = store;
        this.registry = registry;
        StoreRetryDelay = RetryDelay;
        EndGrace = TimeSpan.FromSeconds(2);
    }

    /// <summary>How long the run's devices stay listed after its event feed has ended.</summary>
    internal TimeSpan EndGrace { get; set; }

    /// <summary>How long storing waits after it failed before it tries again.</summary>
    internal TimeSpan StoreRetryDelay { get; set; }

    /// <summary>The runs being recorded or held although they have ended.</summary>
    public IReadOnlyList<InlineRunSession> Sessions => _recordings.Values.Select(recording => recording.Session).ToList();

    /// <summary>Raised whenever the list of sessions or a single session changes.</summary>
    public event Action? SessionsChanged;

    /// <summary>The run of a hub device, when one is being recorded.</summary>
    public InlineRunSession? ActiveSessionFor(string deviceIdentifier) =>
        Sessions.FirstOrDefault(session => session.IsActive
            && (string.Equals(session.Record.DeviceIdentifier, deviceIdentifier, StringComparison.OrdinalIgnoreCase)
                || string.Equals(session.Status.ConnectedDeviceIdentifier, deviceIdentifier, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Starts a run of a preset on a hub device and a new table for it.</summary>
    /// <remarks>
    /// The device is listed before the run is started on the hub. Should setting up and recording
    /// then fail, the run is stopped on the hub and the listing is undone. The hub receives
    /// <paramref name="batch"/> with the start.
    /// </remarks>
    public async Task<InlineRunSession> Start(ElementsHubDevice device, InlineMonitorPreset preset,
        string batch, CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.Now;
        var bundleName = $"{preset.Name} · {device.SerialNumber} · {startedAt:yyyy-MM-dd HH:mm:ss}";
        // Listing happens before the hub call so the device counts as busy while the start is in
        // flight.
        registry.Add(device.Identifier);

        HubRunStatus status;
        try
        {
            status = await StartOnHub(device, preset, batch, cancellationToken);
        }
        catch
        {
            // The hub never confirmed a run, so the listing has to go;
            // nothing may stay listed without a run behind it.
            registry.Remove(device.Identifier);
            throw;
        }

        // Registered with the resume gate, so that a resume cannot find the freshly started run
        // while its table is still being created and follows it a second time.
        await _resumeGate.WaitAsync(CancellationToken.None);
        try
        {
            return await SetUpAndRecord(device, preset, status, bundleName, startedAt);
        }
        finally
        {
            _resumeGate.Release();
        }
    }

    /// <summary>
    /// Creates the run's table, lists the device and starts recording; should anything fail in
    /// between, the hub is asked to stop the run and the listing is undone.
    /// </summary>
    private async Task<InlineRunSession> SetUpAndRecord(ElementsHubDevice device, InlineMonitorPreset preset,
        HubRunStatus status, string bundleName, DateTimeOffset startedAt)
    {
        InlineRunRecord record;
        try
        {
            var bundleId = await measurements.GetOrCreateManagedBundle(ManagedBy, bundleName)
                ?? throw new InvalidOperationException("The table for the run could not be created.");
            if (preset.ToleranceId != null)
            {
                await comparisons.AddReferenceToBundle(bundleId,
                    new StoredReferenceTolerance { ToleranceId = preset.ToleranceId, IsActive = true });
            }

            record = new InlineRunRecord
            {
                RunId = status.Identifier,
                DeviceIdentifier = device.Identifier,
                DeviceClass = device.DeviceClass,
                SerialNumber = device.SerialNumber,
                BundleId = bundleId,
                BundleName = bundleName,
                Preset = preset,
                StartedAt = startedAt,
            };
            await store.SaveRun(record);
            await SaveTableView(bundleId, preset);
        }
        catch (Exception exception)
        {
            // The listing is removed here and the hub run stopped, since no recording will follow
            // this run.
            registry.Remove(device.Identifier);
            RLog.Warning("Inline monitor: run {Run} could not be set up and is stopped on the hub: {Message}",
                status.Identifier, exception.Message);
            try
            {
                // The stop is not cancellable and its failure is only logged, so the original
                // exception is the one thrown.
                await hub.Stop(device.Identifier, status.Identifier, CancellationToken.None);
            }
            catch (Exception stopped)
            {
                RLog.Warning("Inline monitor: stopping run {Run} failed: {Message}", status.Identifier, stopped.Message);
            }
            throw;
        }

        RLog.Info("Inline monitor: run {Run} on {Device} recorded into table {Table}.", record.RunId, device.SerialNumber, record.BundleId);
        // listed is true because Start already added the device to the registry; adding it again
        // would list it twice.
        return await Record(record, status, listed: true);
    }

    /// <summary>Asks the hub to start the preset's run on a device; never resumes a run.</summary>
    private Task<HubRunStatus> StartOnHub(ElementsHubDevice device, InlineMonitorPreset preset,
        string batch, CancellationToken cancellationToken)
    {
        var request = new HubRunStart
        {
            MeasurementKey = preset.MeasurementKey,
            ProfileId = preset.ProfileId,
            Count = preset.Count,
            DurationSeconds = preset.DurationSeconds,
            IntervalMs = preset.IntervalMs,
            ImageMode = preset.ImageMode,
            ImageEveryN = preset.ImageMode == "everyNth" ? preset.ImageEveryN ?? 10 : preset.ImageEveryN,
            MaxConsecutiveFailures = preset.MaxConsecutiveFailures,
            Name = preset.Name,
            Batch = batch,
            AutoResume = preset.AutoResume,
            MinimumFreeDiskMb = preset.MinimumFreeDiskMb,
        };
        return hub.Start(device.Identifier, request, cancellationToken);
    }

    /// <summary>Stops a run on the hub.</summary>
    public async Task Stop(InlineRunSession session, CancellationToken cancellationToken)
    {
        var reported = await hub.Stop(session.Record.DeviceIdentifier, session.RunId, cancellationToken);
        session.ApplyStopStatus(reported);
    }

    /// <summary>Finds the runs the database is still recording and keeps them recording.</summary>
    public async Task Resume(CancellationToken cancellationToken)
    {
        // Without a hub no run status can be read, so resuming waits until a later call.
        if (!hub.IsAvailable)
        {
            return;
        }

        await _resumeGate.WaitAsync(cancellationToken);
        try
        {
            foreach (var record in await store.GetRuns())
            {
                // Runs already being recorded, including those just started, are skipped so that
                // no run is followed twice.
                if (_recordings.ContainsKey(record.RunId))
                {
                    continue;
                }

                HubRunStatus status;
                try
                {
                    status = await hub.Get(record.DeviceIdentifier, record.RunId, cancellationToken);
                }
                catch (ElementsHubException exception) when (IsRunUnknown(exception))
                {
                    // The hub no longer knows the run; nothing is left to record.
                    RLog.Warning("Inline monitor: run {Run} is unknown to the hub; it is no longer recorded.", record.RunId);
                    await store.RemoveRun(record.RunId);
                    continue;
                }
                catch (Exception exception)
                {
                    // The hub is not reachable in the moment; the run is recorded with a placeholder status.
                    RLog.Warning("Inline monitor: run {Run} cannot be resumed now: {Message}", record.RunId, exception.Message);
                    // A run whose hub cannot be reached is still recorded; the follow loop keeps
                    // retrying until the hub answers.
                    status = Placeholder(record);
                }

                RLog.Info("Inline monitor: resuming the recording of run {Run} ({State}).", record.RunId, status.State);
                await Record(record, status);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            RLog.Error(exception, "Inline monitor: resuming the recorded runs failed");
        }
        finally
        {
            _resumeGate.Release();
        }
    }

    /// <summary>The limits a preset's measurements are checked against; empty for a preset without a tolerance.</summary>
    public async Task<IReadOnlyDictionary<string, InlineLimits>> LimitsOf(InlineMonitorPreset preset)
    {
        ReferenceTolerance? tolerance = null;
        if (preset.ToleranceId != null)
        {
            tolerance = await comparisons.GetReference(preset.ToleranceId);
        }

        return tolerance == null
            ? new Dictionary<string, InlineLimits>()
            : tolerance.Values.ToDictionary(entry => entry.Key, entry => InlineToleranceMapping.ToLimits(entry.Value));
    }

    /// <summary>
    /// Replaces the limits of a measurement kind in a preset's reference tolerance and lets the saved
    /// preset take the tolerance's identifier.
    /// </summary>
    /// <remarks>
    /// When no tolerance exists yet, one with the preset's name is created, listed in the global
    /// reference manager and assigned. Is the tolerance listed for another table, the change is
    /// written to a copy and the run's table is switched over to it. Empty limits remove the kind
    /// from the tolerance.
    /// </remarks>
    public async Task<InlineMonitorPreset> SetLimits(InlineMonitorPreset preset, string key,
        InlineLimits limits, InlineRunSession? session)
    {
        ReferenceTolerance? tolerance = preset.ToleranceId != null
            ? await comparisons.GetReference(preset.ToleranceId)
            : null;
        if (tolerance == null)
        {
            tolerance = await comparisons.CreateReference(new ReferenceTolerance
            {
                Name = preset.Name,
                IsManual = true,
                VisibleInGlobalReferenceManager = true,
            });
            preset = preset with { ToleranceId = tolerance.Identifier };
        }
        else if (await UsedByOtherTables(tolerance.Identifier, session?.Record.BundleId))
        {
            tolerance = await CopyForPreset(tolerance, session?.Record.BundleId);
            preset = preset with { ToleranceId = tolerance.Identifier };
        }

        if (limits.IsEmpty)
        {
            // Removing a kind that is not present does nothing.
            tolerance.Values.Remove(key);
        }
        else
        {
            tolerance.Values[key] = InlineToleranceMapping.ToToleranceValue(limits);
        }
        await comparisons.UpdateReference(tolerance);

        // The run's table is given the tolerance so it is checked against the new limits at once.
        if (session != null)
        {
            await comparisons.AddReferenceToBundle(session.Record.BundleId,
                new StoredReferenceTolerance { ToleranceId = tolerance.Identifier, IsActive = true });
        }

        return await ChangePreset(preset, session);
    }

    /// <summary>Whether a tolerance is listed in any table apart from the one a run records into.</summary>
    private async Task<bool> UsedByOtherTables(string toleranceId, string? bundleId)
    {
        var bundles = await measurements.GetMeasurementBundles();
        return bundles.Any(bundle => bundle.Identifier != bundleId
            && bundle.ReferenceTolerances.Any(stored => stored.ToleranceId == toleranceId));
    }

    /// <summary>
    /// Saves a preset and, for a run being shown, hands the preset and its limits to the session,
    /// stores the table's view and updates the recorded run while it is active.
    /// </summary>
    public async Task<InlineMonitorPreset> ChangePreset(InlineMonitorPreset preset, InlineRunSession? session)
    {
        await store.SavePreset(preset);
        if (session != null)
        {
            var limits = await LimitsOf(preset);
            session.ChangePreset(preset, limits);
            await SaveTableView(session.Record.BundleId, preset);
            // Only an active run is saved again; an ended one is no longer in the store and would
            // be written back.
            if (session.IsActive)
            {
                await store.SaveRun(session.Record with { Preset = preset });
            }
        }
        return preset;
    }

    /// <summary>Stores the values shown for a run's table.</summary>
    private Task SaveTableView(string bundleId, InlineMonitorPreset preset) =>
        store.SaveTableView(new InlineTableView
        {
            BundleId = bundleId,
            Values = preset.Values,
            TrendLength = preset.TrendLength,
        });

    /// <summary>
    /// A copy of a tolerance for a preset; it takes the original's place in the global reference
    /// manager and in the run's table.
    /// </summary>
    private async Task<ReferenceTolerance> CopyForPreset(ReferenceTolerance original, string? bundleId)
    {
        var copy = await comparisons.CreateReference(new ReferenceTolerance
        {
            Name = original.Name,
            MeasurementId = original.MeasurementId,
            IsManual = original.IsManual,
            VisibleInGlobalReferenceManager = original.VisibleInGlobalReferenceManager,
            Values = original.Values.ToDictionary(
                entry => entry.Key,
                entry => new ToleranceValue
                {
                    Value = entry.Value.Value,
                    WarningLower = entry.Value.WarningLower,
                    WarningUpper = entry.Value.WarningUpper,
                    ErrorLower = entry.Value.ErrorLower,
                    ErrorUpper = entry.Value.ErrorUpper,
                }),
        });

        if (original.VisibleInGlobalReferenceManager)
        {
            // The original is hidden so that only the copy shows in the global reference manager.
            original.VisibleInGlobalReferenceManager = false;
            await comparisons.UpdateReference(original);
        }

        if (bundleId != null)
        {
            var entries = await comparisons.GetStoredReferencesForBundle(bundleId);
            var index = entries.FindIndex(entry => entry.ToleranceId == original.Identifier);
            if (index >= 0)
            {
                // Only the first entry pointing at the original is switched to the copy.
                entries[index] = entries[index] with { ToleranceId = copy.Identifier };
                await comparisons.UpdateStoredReferencesForBundle(bundleId, entries);
            }
        }

        RLog.Info("Inline monitor: reference {Reference} is used by earlier runs, so preset changes go into the copy {Copy}.",
            original.Identifier ?? "-", copy.Identifier ?? "-");
        return copy;
    }

    /// <summary>Completes when the recording of a run has ended.</summary>
    public Task WhenRecorded(string runId) =>
        _recordings.TryGetValue(runId, out var recording) ? recording.Task : Task.CompletedTask;

    /// <summary>Removes a finished session from the list.</summary>
    public void Dismiss(InlineRunSession session)
    {
        // Active sessions cannot be dismissed; their recording is still running.
        if (!session.IsActive && _recordings.TryRemove(session.RunId, out _))
        {
            SessionsChanged?.Invoke();
        }
    }

    /// <summary>Starts recording a run that may be ongoing; the work in progress is taken before that.</summary>
    private async Task<InlineRunSession> Record(InlineRunRecord record, HubRunStatus status, bool listed = false)
    {
        var limits = await LimitsOf(record.Preset);
        var session = new InlineRunSession(record, status, limits);
        // Work in progress is taken before the follow task starts, so closing the database waits
        // for this run until the finally in Follow releases it.
        var recording = new Recording(session, WorkInProgress.Begin($"inline monitor run '{record.BundleName}'"));
        // The indexer replaces any earlier recording of the same run, for example one whose
        // storing had given up.
        _recordings[record.RunId] = recording;
        if (!listed)
        {
            // Resumed runs are listed here, since only Start lists its device in advance.
            registry.Add(record.DeviceIdentifier);
        }
        SessionsChanged?.Invoke();

        // Detached from the caller: a client timeout must not end the run itself, which is why the
        // calls on the hub run without the caller's cancellation as well.
        recording.Task = Task.Run(() => Follow(recording));
        return session;
    }

    /// <summary>Runs until the run ended and everything is stored or the hub forgot about the run.</summary>
    private async Task Follow(Recording recording)
    {
        var session = recording.Session;
        var record = session.Record;
        var storing = Task.CompletedTask;
        long lastEventId = 0;
        var reconnected = new List<string>();
        var released = 0;

        // Removes the listing of the run's device once; reconnected devices are released as well.
        void Release()
        {
            // Release is reached both from the grace delay and from finally; the exchange makes
            // sure the devices are removed only once.
            if (Interlocked.Exchange(ref released, 1) == 1)
            {
                return;
            }
            registry.Remove(record.DeviceIdentifier);
            foreach (var deviceIdentifier in reconnected)
            {
                registry.Remove(deviceIdentifier);
            }
        }

        try
        {
            while (true)
            {
                try
                {
                    // Following restarts after the last handled event identifier, so a reconnect
                    // does not hand the same reading to the session twice.
                    await foreach (var hubEvent in hub.Follow(record.DeviceIdentifier, record.RunId, lastEventId))
                    {
                        lastEventId = hubEvent.Id;
                        session.SetProblem(null);
                        switch (hubEvent)
                        {
                            case HubRunReading reading:
                                session.AddReading(reading);
                                storing = StoreSoon(recording, storing);
                                break;
                            case HubRunFailure failure:
                                session.AddFailure(failure);
                                break;
                            case HubRunInterrupted interrupted:
                                session.AddInterruption(interrupted);
                                break;
                            case HubRunResumed resumed:
                                // The device that takes over is kept in the list of reconnected
                                // devices so that it is released with the run.
                                registry.Add(resumed.DeviceIdentifier); // the listing follows the device that takes over
                                reconnected.Add(resumed.DeviceIdentifier);
                                session.Resume(resumed);
                                break;
                            case HubRunEnd ended:
                                session.UpdateStatus(ended.Status);
                                break;
                        }
                    }
                    // The feed ended on its own, which means the run ended; only an exception
                    // keeps the loop going.
                    break;
                }
                catch (ElementsHubException exception) when (IsRunUnknown(exception))
                {
                    RLog.Warning("Inline monitor: run {Run} is gone from the hub: {Message}", record.RunId, exception.Message);
                    // A run the hub has forgotten is marked failed locally and removed from the
                    // store, because nothing can be fetched or confirmed for it any more.
                    session.UpdateStatus(session.Status with
                    {
                        State = "failed",
                        EndReason = "error",
                        EndedAt = DateTimeOffset.UtcNow,
                        LastErrorMessage = exception.HubMessage ?? exception.Message,
                    });
                    session.SetProblem(null);
                    await store.RemoveRun(record.RunId);
                    return;
                }
                catch (Exception exception)
                {
                    // The connection to the hub was lost; following resumes with the events after the last handled one.
                    session.SetProblem(exception.Message);
                    RLog.Warning("Inline monitor: following run {Run} failed, retrying: {Message}", record.RunId, exception.Message);
                    // The fixed delay is used here, not StoreRetryDelay, so changing that property
                    // does not affect how often the feed reconnects.
                    await Task.Delay(RetryDelay);
                }
            }

            // The devices are released after a short grace period, even while storing still goes on.
            _ = Task.Delay(EndGrace).ContinueWith(_ => Release(), TaskScheduler.Default);

            // The final StoreAll must not overlap a pass still queued from the feed, so the last
            // queued store is awaited first.
            await storing;

            // A run whose readings are all stored leaves the store; one that cannot be stored
            // stays there so that a later resume records it again.
            if (await StoreAll(recording))
            {
                await store.RemoveRun(record.RunId);
            }
            else
            {
                // The readings are still on the hub under the run, so resuming picks it up again; the store is kept for that.
                _recordings.TryRemove(record.RunId, out _);
            }
        }
        finally
        {
            Release();
            recording.WorkInProgress.Dispose();
            SessionsChanged?.Invoke();
        }
    }

    /// <summary>Stores what arrived after the storing in progress has ended.</summary>
    private Task StoreSoon(Recording recording, Task running)
    {
        // Only one store waits behind the running one; further readings arriving meanwhile are
        // picked up by that waiting pass, because StoreAll asks the hub for everything pending.
        if (Interlocked.Exchange(ref recording.StorePending, 1) == 1)
        {
            return running;
        }

        return running.ContinueWith(async _ =>
        {
            // The flag is cleared before storing begins, so a reading arriving during this pass
            // queues one more pass instead of being missed.
            Interlocked.Exchange(ref recording.StorePending, 0);
            await StoreAll(recording);
        }, TaskScheduler.Default).Unwrap();
    }

    /// <summary>Stores every reading of a run the table has not received yet; the hub keeps what cannot be stored.</summary>
    private async Task<bool> StoreAll(Recording recording)
    {
        var session = recording.Session;
        var record = session.Record;
        while (true)
        {
            try
            {
                var delivered = await hub.PendingDeliveries(record.DeviceIdentifier, record.RunId);
                // Readings that failed to import are left out, otherwise every pass would fetch
                // them again and the loop would never report that nothing is pending.
                var pending = delivered
                    .Where(sequence => !recording.Unreadable.ContainsKey(sequence))
                    .ToList();
                // Empty pending means every readable reading is confirmed; unreadable ones stay on
                // the hub but do not hold up the end of the run.
                if (pending.Count == 0)
                {
                    return true;
                }

                // A missing table ends storing with false instead of retrying, so the run stays in
                // the store until its database is open again.
                if (await measurements.GetMeasurementBundle(record.BundleId) == null)
                {
                    // Another database may be open right now; the readings wait on the hub.
                    session.SetProblem("The run's table is not in the open database; its readings wait on the Elements Hub until that database is opened again.");
                    RLog.Warning("Inline monitor: table {Table} of run {Run} is not in the open database; storing waits.",
                        record.BundleId, record.RunId);
                    return false;
                }

                foreach (var batch in pending.Chunk(DeliveryBatch))
                {
                    // Readings appended in an earlier pass whose confirmation failed are only
                    // confirmed again.
                    var fresh = batch.Where(sequence => !recording.Appended.ContainsKey(sequence)).ToArray();
                    // Each slot is written by a single index, so the parallel fetches need no lock
                    // and the original order within the batch is kept.
                    var readings = new IReadOnlyList<MeasurementComponentMetaTuple>?[fresh.Length];
                    await Parallel.ForEachAsync(Enumerable.Range(0, fresh.Length), Transfers, async (index, cancellationToken) =>
                    {
                        var rae = await hub.Fetch(record.DeviceIdentifier, record.RunId, fresh[index], cancellationToken);
                        readings[index] = await Read(recording, fresh[index], rae);
                    });

                    var tuples = readings.SelectMany(reading => reading ?? []).ToList();
                    foreach (var tuple in tuples)
                    {
                        var component = tuple.Component;
                        // Components without a source take the one from their meta data, which is
                        // filled in before appending.
                        if (component.SourceIdentifier == null)
                        {
                            component.SourceIdentifier = tuple.Meta.SourceIdentifier;
                        }
                    }
                    await measurements.AppendMeasurementTuples(record.BundleName, ToAsync(tuples),
                        CancellationToken.None, existingBundleId: record.BundleId);
                    measurements.NotifyBundleMeasurementsChanged(record.BundleId);
                    foreach (var sequence in fresh)
                    {
                        recording.Appended.TryAdd(sequence, 0);
                    }

                    // Only what is now in the database is confirmed and leaves the hub.
                    var stored = batch.Where(sequence => !recording.Unreadable.ContainsKey(sequence)).ToList();
                    await Parallel.ForEachAsync(stored, Transfers, async (sequence, cancellationToken) =>
                        await hub.Confirm(record.DeviceIdentifier, record.RunId, sequence, cancellationToken));
                    foreach (var sequence in stored)
                    {
                        recording.Appended.TryRemove(sequence, out _);
                    }
                    session.AddStored(stored.Count);
                }

                session.SetProblem(recording.Unreadable.IsEmpty
                    ? null
                    : $"{recording.Unreadable.Count} reading(s) could not be read; they stay on the Elements Hub and were not stored.");
            }
            catch (Exception exception)
            {
                session.SetProblem(exception.Message);
                RLog.Warning(exception, "Inline monitor: storing readings of run {Run} failed, retrying", record.RunId);
                await Task.Delay(StoreRetryDelay);
            }
        }
    }

    /// <summary>Converts a delivery into the measurements it contains; an unreadable delivery is kept on the hub.</summary>
    private static async Task<IReadOnlyList<MeasurementComponentMetaTuple>> Read(Recording recording, long sequence, byte[] rae)
    {
        string failure;
        try
        {
            var payload = await new RaeFileImporter().ImportMeasurementsFromByteArray(rae);
            // A delivery counts as read only if it holds at least one measurement and no result
            // failed; a partly failing delivery is kept on the hub whole.
            var failed = payload.Results.FirstOrDefault(result => !result.Successful);
            if (payload.Measurements.Count > 0 && failed == null)
            {
                return payload.Measurements;
            }
            failure = failed?.ErrorMessage ?? failed?.Exception?.Message ?? "no measurement in the delivery";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failure = exception.Message;
        }

        // TryAdd logs each unreadable sequence once, even though later passes skip it.
        if (recording.Unreadable.TryAdd(sequence, failure))
        {
            RLog.Error("Inline monitor: reading {Sequence} of run {Run} could not be read and stays on the hub: {Reason}",
                sequence, recording.Session.Record.RunId, failure);
        }
        return [];
    }

    /// <summary>Hands measurements already read to the database as an asynchronous sequence.</summary>
    private static async IAsyncEnumerable<MeasurementComponentMetaTuple> ToAsync(
        IEnumerable<MeasurementComponentMetaTuple> tuples,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var tuple in tuples)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return tuple;
        }
        // Only there to make the method asynchronous; every tuple is already in memory.
        await Task.CompletedTask;
    }

    /// <summary>Tracking and storing of one run.</summary>
    private sealed class Recording(InlineRunSession session, IDisposable workInProgress)
    {
        public InlineRunSession Session { get; } = session;
        public IDisposable WorkInProgress { get; } = workInProgress;
        public Task Task { get; set; } = Task.CompletedTask;
        public ConcurrentDictionary<long, string> Unreadable { get; } = new();
        public ConcurrentDictionary<long, byte> Appended { get; } = new();
        public int StorePending;
    }

    /// <summary>
    /// E87 is the hub code for a run it does not know.
    /// </summary>
    private static bool IsRunUnknown(ElementsHubException exception) => exception.Code == "E87";

    /// <summary>A status standing in until the hub answers.</summary>
    private static HubRunStatus Placeholder(InlineRunRecord record) => new(record.RunId, record.DeviceIdentifier,
        record.DeviceClass, record.SerialNumber, "running", record.StartedAt, null, null,
        0, 0, 0, null, null, 0, 0, null, 0);
}
