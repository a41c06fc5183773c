/*
 * Holds the live state of one monitored run: status counters, per-key value statistics checked
 * against limits, the newest failures and any interruption. Internal methods apply readings,
 * failures, status and preset updates under one lock, then raise Changed (and Failed or
 * Interrupted) after releasing it. Readers use the locked accessors or Read for a consistent view.
 */
using System.Threading;

namespace Zalralix.Services.InlineMonitor;

public sealed record InlineRunFailure(long Sequence, DateTimeOffset Timestamp, string Code, string Message);

public sealed class InlineRunSession
{
    private IReadOnlyDictionary<string, InlineLimits> _limits;
    private const int KeptFailures = 50;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, InlineValueStatistics> _statistics = new();
    private readonly Dictionary<string, string> _names = new();
    private readonly List<string> _keys = new();
    private readonly List<InlineRunFailure> _failures = new();
    /// <summary>
    /// Readings, Failures and Interruptions restart at zero here, while Stored starts as readings
    /// already delivered: 120 readings with 20 pending gives 100, and more pending than readings
    /// gives 0. Preset keys are tracked up front so they have statistics before any reading.
    /// </summary>
    public InlineRunSession(InlineRunRecord record, HubRunStatus status, IReadOnlyDictionary<string, InlineLimits> limits) { Record = record; Preset = record.Preset; _limits = limits; Status = status with { Readings = 0, Failures = 0, Interruptions = 0 }; Stored = Math.Max(0, status.Readings - status.PendingDeliveries); foreach (var value in Preset.Values) Track(value.Key); }
    public InlineRunRecord Record { get; }
    public InlineMonitorPreset Preset { get; private set; }
    public string RunId => Record.RunId;
    public HubRunStatus Status { get; private set; }
    public long Stored { get; private set; }
    public string? Problem { get; private set; }
    public DateTimeOffset? LastReadingAt { get; private set; }
    public event Action<InlineRunSession>? Changed;
    public event Action<InlineRunSession, InlineRunFailure>? Failed;
    public event Action<InlineRunSession, HubRunInterrupted>? Interrupted;
    public HubRunInterrupted? Interruption { get; private set; }
    public string DeviceIdentifier => Status.ConnectedDeviceIdentifier ?? Record.DeviceIdentifier;
    public bool IsActive => Status.IsActive;

    /// <summary>
    /// With a preset, keys follow preset order; without one, every tracked key in first-seen order.
    /// </summary>
    public IReadOnlyList<string> Keys
    {
        get
        {
            lock (_gate)
            {
                return Preset.Values.Count > 0
                    ? Preset.Values.Select(value => value.Key).ToList()
                    : _keys.ToList();
            }
        }
    }

    /// <summary>
    /// Keys seen in readings but absent from the preset; empty when the preset has no values.
    /// </summary>
    public IReadOnlyList<string> HiddenKeys
    {
        get
        {
            lock (_gate)
            {
                return Preset.Values.Count == 0
                    ? new List<string>()
                    : _keys.Where(key => Preset.Values.All(value => value.Key != key)).ToList();
            }
        }
    }

    public string DeviceName(string key)
    {
        lock (_gate)
        {
            return _names.GetValueOrDefault(key);
        }
    }

    public InlineLimits LimitsOf(string key)
    {
        lock (_gate)
        {
            return _limits.GetValueOrDefault(key) ?? InlineLimits.None;
        }
    }

    /// <summary>
    /// Runs the callback under the lock so several properties are read as one consistent snapshot.
    /// </summary>
    public T Read<T>(Func<InlineRunSession, T> read)
    {
        lock (_gate)
        {
            return read(this);
        }
    }

    public InlineValueStatistics Statistics(string key)
    {
        lock (_gate)
        {
            return _statistics.GetValueOrDefault(key);
        }
    }

    public IReadOnlyList<InlineRunFailure> RecentFailures()
    {
        lock (_gate)
        {
            return [.. _failures];
        }
    }

    /// <summary>
    /// Every existing statistic gets the new limits, including keys outside the new preset, which
    /// fall back to InlineLimits.None; accumulated values are kept.
    /// </summary>
    internal void ChangePreset(InlineMonitorPreset preset, IReadOnlyDictionary<string, InlineLimits> limits)
    {
        lock (_gate)
        {
            Preset = preset;
            _limits = limits;
            foreach (var value in preset.Values)
                Track(value.Key);
            foreach (var (key, statistics) in _statistics)
                statistics.ChangeLimits(_limits.GetValueOrDefault(key) ?? InlineLimits.None);
        }
        Changed?.Invoke(this);
    }

    /// <summary>
    /// A value is keyed by its MetricId, or by its name when that is null; the first name seen for
    /// a key is kept, and a reading clears ConsecutiveFailures.
    /// </summary>
    internal void AddReading(HubRunReading reading)
    {
        lock (_gate)
        {
            foreach (var value in reading.Values)
            {
                var key = value.MetricId ?? value.Name;
                _names.TryAdd(key, value.Name);
                Track(key);
                _statistics[key].Add(value.Value);
            }
            LastReadingAt = reading.Timestamp;
            Status = Status with { Readings = Status.Readings + 1, ConsecutiveFailures = 0 };
        }
        Changed?.Invoke(this);
    }

    internal void AddFailure(HubRunFailure failure)
    {
        var entry = new InlineRunFailure(failure.Sequence, failure.Timestamp, failure.Code, failure.Message);
        lock (_gate)
        {
            _failures.Add(entry);
            // Only the newest 50 failures are kept; the 51st drops the oldest.
            if (_failures.Count > KeptFailures)
                _failures.RemoveAt(0);
            // ConsecutiveFailures is taken from the reported failure rather than counted here.
            Status = Status with
            {
                Failures = Status.Failures + 1,
                ConsecutiveFailures = failure.ConsecutiveFailures,
                LastErrorCode = failure.Code,
                LastErrorMessage = failure.Message
            };
        }
        // Failed is raised before Changed, both outside the lock.
        Failed?.Invoke(this, entry);
        Changed?.Invoke(this);
    }

    internal void UpdateStatus(HubRunStatus status)
    {
        lock (_gate)
        {
            Status = status;
            if (!status.IsActive)
                Interruption = null;
        }
        Changed?.Invoke(this);
    }

    /// <summary>
    /// Only the reported State is copied, and only while the run is active, so a late stop report
    /// leaves an ended run's state unchanged.
    /// </summary>
    internal void ApplyStopStatus(HubRunStatus status)
    {
        lock (_gate)
        {
            if (!Status.IsActive)
                return;
            Status = Status with { State = status.State };
        }
        Changed?.Invoke(this);
    }

    internal void AddInterruption(HubRunInterrupted interruption)
    {
        lock (_gate)
        {
            Interruption = interruption;
            // The device is disconnected and the state waits until Resume supplies the new device.
            Status = Status with { State = "waiting", ConnectedDeviceIdentifier = null, Interruptions = Status.Interruptions + 1 };
        }
        Interrupted?.Invoke(this, interruption);
        Changed?.Invoke(this);
    }

    internal void Resume(HubRunResumed resumed)
    {
        lock (_gate)
        {
            Interruption = null;
            // A stopping run stays stopping; any other state becomes running.
            Status = Status with
            {
                State = Status.State == "stopping" ? "stopping" : "running",
                ConnectedDeviceIdentifier = resumed.DeviceIdentifier
            };
        }
        Changed?.Invoke(this);
    }

    internal void AddStored(int count)
    {
        lock (_gate)
        {
            Stored += count;
        }
        Changed?.Invoke(this);
    }

    /// <summary>
    /// Rebuilds statistics for every tracked key with current limits and zeroes Readings; Failures,
    /// Interruptions, Stored and the failure list are kept.
    /// </summary>
    internal void Reset()
    {
        lock (_gate)
        {
            foreach (var key in _keys)
                _statistics[key] = new InlineValueStatistics(_limits.GetValueOrDefault(key) ?? InlineLimits.None);
            LastReadingAt = null;
            Status = Status with { Readings = 0 };
        }
        Changed?.Invoke(this);
    }

    internal void SetProblem(string problem)
    {
        lock (_gate)
        {
            // Changed fires only when the problem text differs.
            if (Problem == problem)
                return;
            Problem = problem;
        }
        Changed?.Invoke(this);
    }

    /// <summary>
    /// Callers hold the lock or run in the constructor; a key seen for the first time gets
    /// statistics with its limits and joins the key order.
    /// </summary>
    private void Track(string key)
    {
        if (_statistics.ContainsKey(key))
            return;
        _statistics[key] = new InlineValueStatistics(_limits.GetValueOrDefault(key) ?? InlineLimits.None);
        _keys.Add(key);
    }
}
