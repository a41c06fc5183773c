using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// The event stream of a harvest, holding completed measurements until a client releases them,
/// bounded by a capacity.
/// </summary>
public sealed class HarvestStream
{
    /// <summary>
    /// The synchronised state. Releasing and cancelling may complete on another thread than
    /// the one reading or deciding, so every access is serialised here.
    /// </summary>
    private readonly object _lock = new object();

    private readonly List<HarvestEvent> _events = new();

    private readonly Dictionary<string, HarvestDelivery> _waiting = new(StringComparer.Ordinal);

    private TaskCompletionSource _changed = NewSignal();

    private long _lastRelease = Stopwatch.GetTimestamp();

    private bool _ended;

    public HarvestStream(int capacity, TimeSpan idleTimeout)
    {
        Capacity = capacity;
        IdleTimeout = idleTimeout;
    }

    /// <summary>How many measurements may wait at once.</summary>
    public int Capacity { get; }

    /// <summary>How long the consumer may go without releasing a waiting measurement.</summary>
    public TimeSpan IdleTimeout { get; }

    public int Waiting { get { lock (_lock) { return _waiting.Count; } } }

    public bool HasEnded { get { lock (_lock) { return _ended; } } }

    /// <summary>Publishes one event onto the stream.</summary>
    public void Publish(string type, object data)
    {
        lock (_lock)
        {
            // Events published after End are dropped so "end" always stays the final event.
            if (_ended)
            {
                return;
            }

            _events.Add(new HarvestEvent(_events.Count + 1, type, data));
            SignalLocked();
        }
    }

    /// <summary>Ends the stream: no further event may follow, and readers then complete.</summary>
    public void End(object data)
    {
        lock (_lock)
        {
            if (_ended)
            {
                return;
            }

            _events.Add(new HarvestEvent(_events.Count + 1, "end", data));
            _ended = true;
            SignalLocked();
        }
    }

    /// <summary>
    /// Holds a completed measurement and announces it while there is room, then waits until a
    /// consumer has released one.
    /// </summary>
    public async Task AddAsync(
        HarvestDelivery delivery,
        HarvestReadyEvent announcement,
        CancellationToken cancellationToken)
    {
        // Re-adding a measurement id that already waits passes even at capacity, because it
        // replaces the entry rather than adding one.
        await WaitUntilAsync(
            () => _waiting.Count < Capacity || _waiting.ContainsKey(delivery.MeasId),
            cancellationToken);

        lock (_lock)
        {
            _waiting[delivery.MeasId] = delivery;
            _events.Add(new HarvestEvent(_events.Count + 1, "measurement", announcement));
            SignalLocked();
        }
    }

    /// <summary>Waits until every held measurement has been released.</summary>
    public Task DrainAsync(CancellationToken cancellationToken)
        => WaitUntilAsync(() => _waiting.Count == 0, cancellationToken);

    public HarvestDelivery? Get(string measId)
    {
        lock (_lock)
        {
            return _waiting.GetValueOrDefault(measId);
        }
    }

    /// <summary>Releases a waiting measurement, restarting the idle timer.</summary>
    public bool Release(string measId)
    {
        lock (_lock)
        {
            if (!_waiting.Remove(measId))
            {
                return false;
            }

            // Only a successful release restarts the idle timer; releasing an unknown id leaves
            // the grace running.
            _lastRelease = Stopwatch.GetTimestamp();
            SignalLocked();
            return true;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            // Clearing wakes waiters so a pending AddAsync or DrainAsync sees the empty set
            // without waiting for a release.
            _waiting.Clear();
            SignalLocked();
        }
    }

    /// <summary>
    /// Reads the events after <paramref name="afterId"/>, waiting for more until the stream ends.
    /// </summary>
    public async IAsyncEnumerable<HarvestEvent> ReadAsync(
        long afterId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var next = Math.Max(0, afterId);
        while (true)
        {
            HarvestEvent[] batch;
            bool ended;
            Task changed;
            lock (_lock)
            {
                // Event ids are list positions plus one, so skipping "next" items resumes just
                // after the event with that id; an id beyond the list yields nothing.
                batch = _events.Skip((int)Math.Min(next, _events.Count)).ToArray();
                ended = _ended;
                changed = _changed.Task;
            }

            foreach (var harvestEvent in batch)
            {
                // Advancing per yielded event means a reader stopped mid-batch resumes after the
                // last event it actually received.
                next = harvestEvent.Id;
                yield return harvestEvent;
            }

            if (ended)
            {
                yield break;
            }

            // The signal task was taken under the lock before the batch was copied, so an event
            // published after the copy still completes it and is read on the next pass.
            await changed.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Resolves once <paramref name="condition"/> holds, aborting when the consumer's grace passes.
    /// The idle time counts from the later of the wait's start and the last release.
    /// </summary>
    private async Task WaitUntilAsync(Func<bool> condition, CancellationToken cancellationToken)
    {
        var waitStarted = Stopwatch.GetTimestamp();
        while (true)
        {
            Task changed;
            TimeSpan remaining;
            lock (_lock)
            {
                if (condition())
                {
                    return;
                }

                changed = _changed.Task;
                // Counting from the later of wait start and last release means a release long ago
                // does not make a fresh wait time out at once.
                var since = Math.Max(waitStarted, _lastRelease);
                remaining = IdleTimeout - Stopwatch.GetElapsedTime(since);
            }

            if (remaining <= TimeSpan.Zero)
            {
                throw new HarvestConsumerGoneException(
                    $"No measurement was fetched for {IdleTimeout.TotalSeconds:0} s while {Waiting} waited. The consumer is treated as gone.");
            }

            try
            {
                // A timeout is swallowed because the loop rechecks the condition first; only if it
                // still fails with no time left does the consumer count as gone.
                await changed.WaitAsync(remaining, cancellationToken);
            }
            catch (TimeoutException)
            {
                // The grace passed while waiting; the condition is checked once more above.
            }
        }
    }

    private void SignalLocked()
    {
        // Each change swaps in a fresh signal and completes the old one, so waiters that captured
        // the old task wake once and then re-read state under the lock.
        var signal = _changed;
        _changed = NewSignal();
        signal.TrySetResult();
    }

    private static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
