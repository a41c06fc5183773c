namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// A read only view of a harvest job's progress, produced by HarvestJob.Snapshot.
/// </summary>
public sealed record HarvestJobSnapshot
{
    /// <summary>Gets the unique job identifier.</summary>
    public required string Identifier { get; init; }
    /// <summary>Gets the request that started the job.</summary>
    public required HarvestRequest Request { get; init; }
    /// <summary>Gets the current job status.</summary>
    public required HarvestJobStatus Status { get; init; }
    /// <summary>Gets when the job was queued.</summary>
    public required DateTimeOffset StartedAt { get; init; }
    /// <summary>Gets when the job finished, or null while it is still running.</summary>
    public DateTimeOffset? FinishedAt { get; init; }
    /// <summary>Gets the address of the instrument in use.</summary>
    public string? ActiveAddress { get; init; }
    /// <summary>Gets the instrument firmware version, once known.</summary>
    public string? Firmware { get; init; }
    /// <summary>Gets the number of measurements in the index, once read.</summary>
    public int? MeasurementsInManifest { get; init; }
    /// <summary>Gets the number of measurements already held locally.</summary>
    public int MeasurementsAlreadyHeld { get; init; }
    /// <summary>Gets the number of measurements harvested in this request.</summary>
    public int MeasurementsHarvested { get; init; }
    /// <summary>Gets the number of held measurements awaiting a post acquisition hash.</summary>
    public int MeasurementsHashPending { get; init; }
    /// <summary>Gets any held measurements the instrument no longer has.</summary>
    public IReadOnlyList<string> NotInManifest { get; init; } = [];
    /// <summary>Gets the number of file announcements received in this request.</summary>
    public int MeasurementsAnnounced { get; init; }
    /// <summary>Gets the number of files downloaded for measurements that held none, in this request.</summary>
    public int MeasurementsFetched { get; init; }
    /// <summary>Gets the identifiers of measurements the instrument declined to send.</summary>
    public IReadOnlyList<string> FailedMeasurements { get; init; } = [];
    /// <summary>Gets the total number of measurement file bytes downloaded.</summary>
    public long BytesDownloaded { get; init; }
    /// <summary>Gets the time spent in each harvest stage and the resulting throughput.</summary>
    public HarvestStageTimings Timings { get; init; } = new();

    /// <summary>Gets the RAE files written into the export directory.</summary>
    public IReadOnlyList<string> RaeFiles { get; init; } = [];
    /// <summary>Gets the number of measurements exported to RAE.</summary>
    public int MeasurementsExported { get; init; }
    /// <summary>Gets the measurements that could not be exported.</summary>
    public IReadOnlyList<string> ExportFailures { get; init; } = [];

    /// <summary>Gets the measurement identifier currently being harvested, if any.</summary>
    public string? CurrentMeasurement { get; init; }
    /// <summary>Gets a text label for the current activity.</summary>
    public string? ProgressLabel { get; init; }
    /// <summary>Gets the SDK error code for this run, if it did not complete successfully.</summary>
    public string? ErrorCode { get; init; }
    /// <summary>Gets the SDK error message for this run, if it did not complete successfully.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets completion as a fraction from 0 to 1, or null while the index count is unknown.
    /// </summary>
    public double? Progress
    {
        get
        {
            // The fraction stays null until SetManifestCount has run, so callers can tell an
            // unread index from no progress.
            if (MeasurementsInManifest is not { } total)
            {
                return null;
            }

            // An empty index counts as finished rather than dividing by zero.
            if (total == 0)
            {
                return 1;
            }

            // Failed measurements count as done so a run with failures can still reach 1, while
            // hash pending ones count because they are already held.
            var done = MeasurementsAlreadyHeld + MeasurementsHarvested + MeasurementsHashPending + FailedMeasurements.Count;
            // Clamped because the counters are not bounded by the index total; for example 9 held
            // plus 3 harvested against 10 in the index would give 1.2.
            return Math.Min(1, done / (double)total);
        }
    }
}

/// <summary>
/// Mutable progress of one harvest run, written by the worker and read through Snapshot; every
/// field below is guarded by _lock.
/// </summary>
public sealed class HarvestJob
{
    /// <summary>
    /// Owned by the job and cancelled to stop the background task held in Completion.
    /// </summary>
    internal CancellationTokenSource Cancellation { get; } = new CancellationTokenSource();

    /// <summary>
    /// The background Task running this job.
    /// </summary>
    internal Task Completion { get; set; } = Task.CompletedTask;

    /// <summary>
    /// Single lock for all counters and lists, so a snapshot never mixes values from before and
    /// after one update.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<string> _failed = [];
    private readonly List<string> _raeFiles = [];
    private readonly List<string> _exportFailures = [];
    private readonly List<string> _notInManifest = [];

    internal HarvestJob(string identifier, HarvestRequest request)
    {
        Identifier = identifier;
        Request = request;
        StartedAt = DateTimeOffset.UtcNow;
    }

    public string Identifier { get; }
    public HarvestRequest Request { get; }
    public DateTimeOffset StartedAt { get; }

    /// <summary>The open measurement stream, set only for a stream job.</summary>
    internal HarvestStream? Stream { get; init; }
    /// <summary>
    /// Reads the status under the lock, since Finish can change it from another thread.
    /// </summary>
    public bool IsRunning { get { lock (_lock) { return _status == HarvestJobStatus.Running; } } }

    /// <summary>
    /// A job starts running at construction; only Finish moves it to another status.
    /// </summary>
    private HarvestJobStatus _status = HarvestJobStatus.Running;
    private DateTimeOffset? _finishedAt;
    private string? _activeAddress;
    private string? _firmware;
    /// <summary>
    /// Null until the index has been read, which keeps Progress null until then.
    /// </summary>
    private int? _inManifest;
    private int _alreadyHeld;
    private int _harvested;
    private int _hashPending;
    private int _announced;
    private int _fetched;
    private long _bytes;
    private int _exported;
    private string? _current;
    private string? _label;
    private string? _errorCode;
    private string? _errorMessage;

    /// <summary>
    /// Copies every list into a new array under the lock, so the snapshot does not change when the
    /// job adds more entries later.
    /// </summary>
    public HarvestJobSnapshot Snapshot()
    {
        lock (_lock)
        {
            return new HarvestJobSnapshot
            {
                Identifier = Identifier,
                Request = Request,
                Status = _status,
                StartedAt = StartedAt,
                FinishedAt = _finishedAt,
                ActiveAddress = _activeAddress,
                Firmware = _firmware,
                MeasurementsInManifest = _inManifest,
                MeasurementsAlreadyHeld = _alreadyHeld,
                MeasurementsHarvested = _harvested,
                MeasurementsHashPending = _hashPending,
                NotInManifest = _notInManifest.ToArray(),
                MeasurementsAnnounced = _announced,
                MeasurementsFetched = _fetched,
                FailedMeasurements = _failed.ToArray(),
                BytesDownloaded = _bytes,
                Timings = TimingsLocked(),
                RaeFiles = _raeFiles.ToArray(),
                MeasurementsExported = _exported,
                ExportFailures = _exportFailures.ToArray(),
                CurrentMeasurement = _current,
                ProgressLabel = _label,
                ErrorCode = _errorCode,
                ErrorMessage = _errorMessage
            };
        }
    }

    internal void SetLabel(string label) { lock (_lock) { _label = label; } }

    internal void SetInstrument(string activeAddress, string firmware)
    { lock (_lock) { _activeAddress = activeAddress; _firmware = firmware; } }

    internal void SetManifestCount(int count) { lock (_lock) { _inManifest = count; } }
    internal void CountAlreadyHeld() { lock (_lock) { _alreadyHeld++; } }
    internal void CountHashPending() { lock (_lock) { _hashPending++; } }
    internal void CountHarvested() { lock (_lock) { _harvested++; } }
    internal void AddFailed(string measId) { lock (_lock) { _failed.Add(measId); } }
    /// <summary>
    /// Appends rather than replaces, so calling this twice keeps both batches, duplicates included.
    /// </summary>
    internal void SetNotInManifest(IEnumerable<string> measIds) { lock (_lock) { _notInManifest.AddRange(measIds); } }
    internal void CountAnnounced() { lock (_lock) { _announced++; } }
    internal void CountFetched() { lock (_lock) { _fetched++; } }
    internal void AddBytes(long count) { lock (_lock) { _bytes += count; } }

    /// <summary>
    /// Accumulation is locked: parallel measurements add into the same per stage totals.
    /// </summary>
    internal void AddStageTime(HarvestStage stage, TimeSpan elapsed)
    { lock (_lock) { _stageTimes[(int)stage] += elapsed; } }

    /// <summary>
    /// Indexed by the numeric value of HarvestStage, so this relies on the stage values running
    /// from 0 without gaps.
    /// </summary>
    private readonly TimeSpan[] _stageTimes = new TimeSpan[Enum.GetValues<HarvestStage>().Length];

    /// <summary>Builds the timings read model. Must be called while holding _lock.</summary>
    private HarvestStageTimings TimingsLocked()
    {
        // Rounded to milliseconds for reporting; the summed TimeSpans keep full precision.
        double Seconds(HarvestStage stage) => Math.Round(_stageTimes[(int)stage].TotalSeconds, 3);

        // The throughput uses the unrounded download time, not the rounded figure reported.
        var download = _stageTimes[(int)HarvestStage.Download].TotalSeconds;
        return new HarvestStageTimings
        {
            SetupSeconds = Seconds(HarvestStage.Setup),
            RowsSeconds = Seconds(HarvestStage.Rows),
            DownloadSeconds = Seconds(HarvestStage.Download),
            VerifySeconds = Seconds(HarvestStage.Verify),
            ExportSeconds = Seconds(HarvestStage.Export),
            // decimal MB (10^6 bytes).
            DownloadMegabytesPerSecond =
                _bytes > 0 && download > 0 ? Math.Round(_bytes / 1e6 / download, 2) : null
        };
    }
    /// <summary>
    /// Each file written counts one export, so MeasurementsExported equals the number of RaeFiles.
    /// </summary>
    internal void AddRae(string path) { lock (_lock) { _raeFiles.Add(path); _exported++; } }
    internal void AddExportFailure(string measId, string reason) { lock (_lock) { _exportFailures.Add($"{measId}: {reason}"); } }
    /// <summary>
    /// Clearing the current measurement leaves the last label in place rather than blanking it.
    /// </summary>
    internal void SetCurrent(string? measId) { lock (_lock) { _current = measId; _label = measId == null ? _label : "Harvesting " + measId; } }

    /// <summary>
    /// Finish can be called more than once; each call overwrites the status, finish time and error,
    /// so the last call wins.
    /// </summary>
    internal void Finish(HarvestJobStatus status, string? errorCode = null, string? errorMessage = null)
    {
        lock (_lock)
        {
            _status = status;
            _finishedAt = DateTimeOffset.UtcNow;
            _current = null;
            _errorCode = errorCode;
            _errorMessage = errorMessage;
            // Any status other than Completed or Cancelled is labelled Failed.
            _label = status switch
            {
                HarvestJobStatus.Completed => _failed.Count == 0
                    ? "Completed"
                    : $"Completed, {_failed.Count} measurement(s) incomplete",
                HarvestJobStatus.Cancelled => "Cancelled",
                _ => "Failed"
            };
        }
    }
}
