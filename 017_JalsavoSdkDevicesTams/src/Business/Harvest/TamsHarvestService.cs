/*
 * Runs and tracks harvest jobs on TAMS instruments and deletes batches that are fully harvested.
 * StartHarvest validates the request, registers a HarvestJob under _lock and runs RunAsync on the
 * thread pool. RunAsync connects through ConnectAsync, picks measurements with Select and runs
 * HarvestOneAsync for each in parallel; a streaming job then waits until its consumer has taken
 * the deliveries. Jobs stay in _jobs, which every lookup reads under _lock, so finished jobs
 * remain visible to GetJob and GetLatestJob.
 */
using System.Diagnostics;
using System.Text.Json;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Export;
using Jalsavo.Sdk.Devices.Tams.Business.Tams;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Runs harvest jobs against TAMS instruments over their HTTP file service: reads the manifest,
/// fetches each selected measurement's rows and files at the requested level, checks every file
/// against its CRC-32, and either exports one .rae per measurement into the store or holds it for
/// a streaming consumer.
/// </summary>
public sealed class TamsHarvestService : ITamsHarvestService
{
    /// <summary>How long a streaming consumer may leave held measurements unfetched.</summary>
    private static readonly TimeSpan StreamIdleTimeout = TimeSpan.FromMinutes(5);

    private readonly ITamsInstrumentClientFactory _clientFactory;
    private readonly HarvestStore _store;
    private readonly object _lock = new();
    private readonly List<HarvestJob> _jobs = [];

    public TamsHarvestService(ITamsInstrumentClientFactory clientFactory, HarvestStore store)
    {
        _clientFactory = clientFactory;
        _store = store;
    }

    public async Task<TamsInstrumentInfo?> ProbeInstrument(string address, CancellationToken cancellationToken)
    {
        var client = _clientFactory.Create(address);
        // A failure reading the device propagates to the caller; only the licence read is allowed
        // to fail.
        var device = await client.GetDeviceAsync(cancellationToken);
        JsonElement? licence = null;
        try
        {
            // Only a TamsInstrumentException is absorbed here, which leaves the licence null;
            // other errors still propagate.
            licence = await client.GetLicenceAsync(cancellationToken);
        }
        catch (TamsInstrumentException ex)
        {
            RLog.Debug(ex, "The instrument at {Address} reported no licence.", client.BaseUri.Authority);
        }

        return new TamsInstrumentInfo(client.BaseUri.Authority, device, licence);
    }

    public HarvestJobSnapshot StartHarvest(HarvestRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The serial becomes a store folder name, so it must pass the store's id rule.
        if (!HarvestStore.IsValidId(request.Serial))
        {
            throw new ArgumentException($"\"{request.Serial}\" is not a valid instrument serial.");
        }

        // Refuses a malformed address before a job exists.
        TamsInstrumentClient.ParseAddress(request.Address);

        HarvestJob job;
        lock (_lock)
        {
            // The check and the add happen under one lock, so two concurrent starts for the same
            // serial, compared ignoring case, cannot both pass.
            if (_jobs.Any(existing => existing.IsRunning && string.Equals(existing.Request.Serial, request.Serial, StringComparison.OrdinalIgnoreCase)))
            {
                throw new TamsHarvestConflictException($"A harvest of instrument {request.Serial} is already running.");
            }

            // The stream's capacity follows the requested parallelism with a floor of 1; for
            // example, 0 gives 1.
            job = new HarvestJob(Guid.NewGuid().ToString("N"), request)
            {
                Stream = request.Output == HarvestOutput.Stream
                    ? new HarvestStream(Math.Max(1, request.ParallelDownloads), StreamIdleTimeout)
                    : null
            };
            _jobs.Add(job);
        }

        job.SetLabel("Starting");
        // The job is already in _jobs before its task starts, so it can be found and cancelled at
        // once.
        job.Completion = Task.Run(() => RunAsync(job));
        return job.Snapshot();
    }

    public IReadOnlyList<HarvestJobSnapshot> GetJobs()
    {
        lock (_lock)
        {
            return _jobs.Select(job => job.Snapshot()).ToList();
        }
    }

    public HarvestJobSnapshot? GetJob(string jobId) => Find(jobId)?.Snapshot();

    public HarvestJobSnapshot? GetLatestJob(string serial)
    {
        lock (_lock)
        {
            // Jobs are appended in start order, so the last match is the newest job for that
            // serial, whether running or not.
            return _jobs.LastOrDefault(job => string.Equals(job.Request.Serial, serial, StringComparison.OrdinalIgnoreCase))?.Snapshot();
        }
    }

    public HarvestJobSnapshot? GetRunningJob(string serial)
    {
        lock (_lock)
        {
            return _jobs.LastOrDefault(job => job.IsRunning && string.Equals(job.Request.Serial, serial, StringComparison.OrdinalIgnoreCase))?.Snapshot();
        }
    }

    public HarvestJobSnapshot? CancelJob(string jobId)
    {
        var job = Find(jobId);
        // This only signals the job's token. The status turns to Cancelled once RunAsync observes
        // the signal, so the returned snapshot may still show a running job.
        job?.Cancellation.Cancel();
        return job?.Snapshot();
    }

    /// <summary>
    /// An unknown job, or one without a stream, gives null here, so callers must test for it.
    /// </summary>
    public IAsyncEnumerable<HarvestEvent> ReadEvents(string jobId, long afterId, CancellationToken cancellationToken)
        => Find(jobId)?.Stream?.ReadAsync(afterId, cancellationToken)!;

    public HarvestDelivery? GetDelivery(string jobId, string measId) => Find(jobId)?.Stream?.Get(measId);

    public bool ConfirmDelivery(string jobId, string measId)
    {
        var job = Find(jobId);
        // A fetch is counted only when the stream releases the measurement. An unknown job, a disk
        // job or a refused release returns false without counting.
        if (job?.Stream is not { } stream || !stream.Release(measId))
        {
            return false;
        }

        job.CountFetched();
        return true;
    }

    public async Task<TamsHarvestBatchList> ListBatches(string address, string serial, CancellationToken cancellationToken)
    {
        // ConnectAsync refuses the instrument when it reports a serial other than the one given.
        var (client, device) = await ConnectAsync(address, serial, cancellationToken);
        var manifest = await client.GetManifestAsync(cancellationToken);
        return TamsHarvestBatchList.From(device, manifest);
    }

    public async Task<TamsLinkProbe> ProbeLink(string address, string serial, bool preferWired, CancellationToken cancellationToken)
    {
        var (client, device) = await ConnectAsync(address, serial, cancellationToken);
        if (preferWired)
        {
            client = Wired(client, device);
        }

        // The latency is one device request on the final client, after the switch to the wired
        // address when that is asked for. It is rounded to one decimal, so 12.34 ms is reported as
        // 12.3.
        var started = Stopwatch.GetTimestamp();
        await client.GetDeviceAsync(cancellationToken);
        var latency = Stopwatch.GetElapsedTime(started);
        // The interface whose IP equals the client's host gives the link type, frequency and
        // signal. When no interface matches, these stay null.
        var link = device.Interfaces.FirstOrDefault(networkInterface => string.Equals(networkInterface.Ip, client.BaseUri.Host, StringComparison.OrdinalIgnoreCase));
        return new TamsLinkProbe
        {
            Address = client.BaseUri.Authority,
            LatencyMilliseconds = Math.Round(latency.TotalMilliseconds, 1),
            InterfaceType = link?.Type,
            FrequencyMhz = link?.FrequencyMhz,
            SignalDbm = link?.SignalDbm
        };
    }

    /// <summary>
    /// Deletes a batch only when the instrument is in read-and-delete mode and every file of the
    /// batch is held here at level full; the instrument gets the CRC of each file as proof.
    /// </summary>
    public async Task<TamsBatchDeletionResult> DeleteBatch(TamsBatchDeletionRequest request, CancellationToken cancellationToken)
    {
        var (client, device) = await ConnectAsync(request.Address, request.Serial, cancellationToken);
        var manifest = await client.GetManifestAsync(cancellationToken);
        var measurements = manifest.Measurements.Where(measurement => measurement.Batch == request.Batch).ToList();
        // The refusals are checked in this order: the batch is present, the instrument is in
        // read-and-delete mode, and every measurement is exported here at level full.
        if (measurements.Count == 0)
        {
            return Refused(request.Batch, Tams.TamsBatchDeletionOutcome.NotFound, $"Batch {request.Batch} is not on instrument {request.Serial}.");
        }

        if (manifest.HarvestMode != TamsHarvestMode.ReadAndDelete)
        {
            return Refused(request.Batch, Tams.TamsBatchDeletionOutcome.Failed, $"Instrument {request.Serial} is in {manifest.HarvestMode} mode, not read-and-delete.");
        }

        // A measurement still hashing, never exported, or exported below full counts as missing,
        // because a null level is not Full either.
        var missing = measurements
            .Where(measurement => measurement.HashPending || _store.ExportedLevel(request.Serial, measurement.MeasId) is not HarvestLevel.Full)
            .Select(measurement => measurement.MeasId)
            .ToList();
        if (missing.Count > 0)
        {
            return Refused(request.Batch, Tams.TamsBatchDeletionOutcome.Failed,
                $"{missing.Count} measurement(s) of batch {request.Batch} are not held here at level full.", missing);
        }

        // Withheld files get no proof.
        var proofs = measurements
            .SelectMany(measurement => measurement.Files
                .Where(file => !HarvestContent.IsWithheld(file.Name))
                .Select(file => new TamsFileProof { MeasId = measurement.MeasId, Name = file.Name, Crc32 = file.Crc32 }))
            .ToList();
        var response = await client.DeleteBatchAsync(request.Batch, proofs, cancellationToken);
        // Anything other than a success reply with Deleted true is refused. The message comes from
        // the success reply, then from the error, then from the HTTP status.
        return response.Success is { Deleted: true } success
            ? new TamsBatchDeletionResult { Batch = request.Batch, Outcome = Tams.TamsBatchDeletionOutcome.Deleted, Message = success.Message ?? $"Batch {request.Batch} deleted." }
            : Refused(request.Batch, Tams.TamsBatchDeletionOutcome.Failed,
                response.Success?.Message ?? response.Error?.Error ?? $"The instrument refused the deletion (HTTP {response.StatusCode}).");
    }

    private async Task RunAsync(HarvestJob job)
    {
        var request = job.Request;
        var cancellationToken = job.Cancellation.Token;
        // This first stage time covers connecting, reading the manifest and the selection.
        var stage = Stopwatch.GetTimestamp();
        try
        {
            job.SetLabel("Reading the instrument");
            var (client, device) = await ConnectAsync(request.Address, request.Serial, cancellationToken);
            if (request.PreferWired)
            {
                client = Wired(client, device);
            }

            job.SetInstrument(client.BaseUri.Authority, device.Firmware);
            var manifest = await client.GetManifestAsync(cancellationToken);
            var selection = Select(job, manifest);
            job.SetManifestCount(selection.Count);
            job.AddStageTime(HarvestStage.Setup, Stopwatch.GetElapsedTime(stage));

            // The degree of parallelism is clamped to 1 through MaxParallelDownloads. An exception
            // escaping one HarvestOneAsync ends the loop and fails the job; per-measurement
            // failures that HarvestOneAsync handles itself do not.
            await Parallel.ForEachAsync(
                selection,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(request.ParallelDownloads, 1, HarvestRequest.MaxParallelDownloads), CancellationToken = cancellationToken },
                (measurement, token) => new ValueTask(HarvestOneAsync(job, client, measurement, token)));

            if (job.Stream is { } stream)
            {
                job.SetLabel("Waiting for the consumer");
                // The job stays running until DrainAsync returns, so a streaming job completes
                // only after its consumer has dealt with the held deliveries.
                await stream.DrainAsync(cancellationToken);
            }

            job.Finish(HarvestJobStatus.Completed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of the job's own token means Cancelled. Any other
            // OperationCanceledException reaches the last catch and fails the job.
            job.Finish(HarvestJobStatus.Cancelled);
        }
        catch (TamsInstrumentException ex)
        {
            RLog.Warning(ex, "Harvest {JobId} of {Serial} failed.", job.Identifier, request.Serial);
            // Instrument errors, including the serial mismatch from ConnectAsync, fail the job
            // with their error kind as the code.
            job.Finish(HarvestJobStatus.Failed, ex.Kind.ToString(), ex.Message);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Harvest {JobId} of {Serial} failed.", job.Identifier, request.Serial);
            // A consumer that went away gets its own code. Every other error, including the
            // ArgumentException from Select, is marked unusable.
            job.Finish(HarvestJobStatus.Failed, ex is HarvestConsumerGoneException ? "consumerGone" : HarvestFailureCodes.Unusable, ex.Message);
        }
        finally
        {
            // This runs after Finish, so the stream's last event carries the final status; held
            // deliveries are cleared first.
            job.Stream?.Clear();
            job.Stream?.End(job.Snapshot());
        }
    }

    /// <summary>
    /// No selection means every measurement in the manifest; an empty one or ["current"] means the
    /// newest. Ids the manifest lacks are reported and left out.
    /// </summary>
    private static List<TamsManifestMeasurement> Select(HarvestJob job, TamsManifest manifest)
    {
        var wanted = job.Request.MeasIds;
        if (wanted is null)
        {
            return manifest.Measurements.ToList();
        }

        // An empty list, or exactly one element "current", selects the newest manifest entry. An
        // empty manifest gives an empty selection.
        if (wanted.Count == 0 || wanted is ["current"])
        {
            return manifest.Measurements.TakeLast(1).ToList();
        }

        // ToDictionary throws on duplicate meas_ids in the manifest, and that fails the job.
        var byId = manifest.Measurements.ToDictionary(measurement => measurement.MeasId, StringComparer.Ordinal);
        var absent = wanted.Where(id => !byId.ContainsKey(id)).ToList();
        if (absent.Count > 0)
        {
            // Absent ids are recorded on the job and, for a stream, published as failed events,
            // while the remaining ids are still harvested.
            job.SetNotInManifest(absent);
            foreach (var id in absent)
            {
                job.Stream?.Publish("failed", new HarvestFailedEvent(id, HarvestFailureCodes.NotInManifest, "The instrument's manifest does not list it."));
            }
        }

        // The selection follows the order of the requested ids, not the manifest's order.
        var selection = wanted.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
        return selection.Count > 0
            ? selection
            : throw new ArgumentException($"None of the {wanted.Count} selected measurement(s) is on the instrument.");
    }

    private async Task HarvestOneAsync(HarvestJob job, TamsInstrumentClient client, TamsManifestMeasurement measurement, CancellationToken cancellationToken)
    {
        var request = job.Request;
        var measId = measurement.MeasId;
        if (measurement.HashPending)
        {
            job.CountHashPending();
            job.Stream?.Publish("failed", new HarvestFailedEvent(measId, HarvestFailureCodes.HashPending, "The instrument is still hashing its files."));
            return;
        }

        // Holdings sent by the caller take precedence. Without them, a disk job uses the store's
        // export marker and a stream job takes nothing as held.
        var held = request.Holdings?.GetValueOrDefault(measId) is { } holding
            ? holding
            : request.Output == HarvestOutput.Disk ? _store.ExportedLevel(request.Serial, measId) : null;
        // When the held level already covers the requested one, the measurement is skipped unless
        // Redownload is set.
        if (held is { } heldLevel && heldLevel.Covers(request.Level) && !request.Redownload)
        {
            job.CountAlreadyHeld();
            return;
        }

        job.SetCurrent(measId);
        var stage = Stopwatch.GetTimestamp();
        var bundle = await client.GetBundleJsonAsync(measId, cancellationToken);
        // The rows are written to the store for stream jobs as well.
        await _store.WriteBundleJsonAsync(request.Serial, measId, bundle, cancellationToken);
        job.AddStageTime(HarvestStage.Rows, Stopwatch.GetElapsedTime(stage));

        // A streamed upgrade carries only the files the requested level adds to the held one.
        var upgradeFrom = request.Output == HarvestOutput.Stream && !request.Redownload ? held : null;
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Keeps the files the requested level includes, minus those the held level already
        // includes when this is a streamed upgrade. A disk job downloads all of them.
        foreach (var file in measurement.Files.Where(file => request.Level.Includes(file.Name) && upgradeFrom?.Includes(file.Name) != true))
        {
            stage = Stopwatch.GetTimestamp();
            using var memory = new MemoryStream();
            var crc = await client.DownloadFileAsync(measId, file.Name, memory, file.Size, job.AddBytes, cancellationToken);
            job.AddStageTime(HarvestStage.Download, Stopwatch.GetElapsedTime(stage));
            // One mismatching file ends this measurement as failed. Files saved before it stay in
            // the store, and nothing is exported.
            if (!string.Equals(Crc32.ToHex(crc), file.Crc32, StringComparison.OrdinalIgnoreCase))
            {
                job.AddFailed(measId);
                job.Stream?.Publish("failed", new HarvestFailedEvent(measId, HarvestFailureCodes.VerificationFailed, $"{file.Name} does not match its CRC-32."));
                return;
            }

            files[file.Name] = memory.ToArray();
            // Each file is written to the store only after its CRC-32 has matched.
            await _store.WriteFileAsync(request.Serial, measId, file.Name, files[file.Name], cancellationToken);
        }

        stage = Stopwatch.GetTimestamp();
        var completion = new HarvestCompletion(measurement, request.Level, request.Serial);
        try
        {
            // The stream path converts in memory and hands the .rae to the stream, where AddAsync
            // may wait for room. The disk path exports through HarvestRaeExporter into the store.
            if (job.Stream is { } stream)
            {
                var (reference, rae) = await HarvestRaeExporter.ToRaeAsync(completion, bundle, files);
                await stream.AddAsync(
                    new HarvestDelivery(measId, request.Level, reference, rae),
                    new HarvestReadyEvent
                    {
                        MeasId = measId,
                        Level = request.Level,
                        SourceIdentifier = reference,
                        Size = rae.Length,
                        Batch = measurement.Batch,
                        Count = measurement.Count,
                        Timestamp = measurement.Timestamp,
                        UpgradeFrom = held
                    },
                    cancellationToken);
                job.CountAnnounced();
            }
            else
            {
                await new HarvestRaeExporter(_store, request.Serial, job.AddRae).ExportAsync(completion);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not HarvestConsumerGoneException)
        {
            // Cancellation and a vanished consumer are not caught here, so they reach RunAsync and
            // end the whole job. Any other conversion error fails only this measurement.
            RLog.Warning(ex, "Measurement {MeasId} could not be converted.", measId);
            job.AddFailed(measId);
            job.AddExportFailure(measId, ex.Message);
            job.Stream?.Publish("failed", new HarvestFailedEvent(measId, HarvestFailureCodes.ConversionFailed, ex.Message));
            return;
        }

        job.AddStageTime(HarvestStage.Export, Stopwatch.GetElapsedTime(stage));
        job.CountHarvested();
        // A progress event follows each harvested measurement.
        job.Stream?.Publish("progress", HarvestProgressEvent.From(job.Snapshot()));
    }

    /// <summary>Reads the instrument and checks that it is the one the caller names.</summary>
    private async Task<(TamsInstrumentClient Client, TamsDeviceInfo Device)> ConnectAsync(string address, string serial, CancellationToken cancellationToken)
    {
        var client = _clientFactory.Create(address);
        var device = await client.GetDeviceAsync(cancellationToken);
        // The serials are compared ignoring case. A mismatch throws SerialMismatch before anything
        // else is read from that instrument.
        if (!string.Equals(device.Serial, serial, StringComparison.OrdinalIgnoreCase))
        {
            throw new TamsInstrumentException(TamsErrorKind.SerialMismatch, $"The instrument at {client.BaseUri.Authority} reports serial {device.Serial}, not {serial}.");
        }

        return (client, device);
    }

    /// <summary>The client for the instrument's wired address when it reports one.</summary>
    private TamsInstrumentClient Wired(TamsInstrumentClient client, TamsDeviceInfo device)
        => device.Interfaces.FirstOrDefault(networkInterface => networkInterface.IsWired && !string.IsNullOrEmpty(networkInterface.Ip)) is { } wired
           && !string.Equals(wired.Ip, client.BaseUri.Host, StringComparison.OrdinalIgnoreCase)
            ? _clientFactory.Create(client.AddressForHost(wired.Ip!))
            : client;

    private HarvestJob? Find(string jobId)
    {
        lock (_lock)
        {
            // The lookup runs under the lock because StartHarvest may be adding a job at the same
            // time.
            return _jobs.FirstOrDefault(job => job.Identifier == jobId);
        }
    }

    /// <summary>
    /// Missing defaults to an empty list, so a refusal never carries null.
    /// </summary>
    private static TamsBatchDeletionResult Refused(int batch, Tams.TamsBatchDeletionOutcome outcome, string message, IReadOnlyList<string>? missing = null)
        => new() { Batch = batch, Outcome = outcome, Message = message, Missing = missing ?? [] };
}
