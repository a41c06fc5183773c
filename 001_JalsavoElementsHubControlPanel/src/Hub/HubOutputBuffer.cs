using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.ControlPanel.Hub;

/// <summary>
/// Text the Control Panel keeps about the hub it manages: a bounded tail of the
/// console output and the messages the panel itself writes while it supervises the
/// child process.
/// </summary>
public sealed class HubOutputBuffer(int capacity = 10_000)
{
    private readonly Lock _lock = new();
    private readonly Queue<string> _lines = new();

    /// <summary>Raised after a complete line — stdout/stderr or a panel note — is added.</summary>
    public event Action<string>? LineAdded;

    public void Append(string line)
    {
        lock (_lock)
        {
            // Oldest lines are dropped first, so the buffer always holds the newest lines, at most
            // capacity of them; with capacity 10_000 the 10_001st line evicts the first.
            _lines.Enqueue(line);

            while (_lines.Count > capacity)
            {
                _lines.Dequeue();
            }
        }

        // Raised outside the lock so a handler that calls Snapshot or Tail cannot deadlock;
        // handlers run on the thread that appended.
        LineAdded?.Invoke(line);
    }

    /// <summary>A panel action, kept apart from the hub's own output.</summary>
    public void AppendNote(string message)
    {
        RLog.Info("{note}", message);

        Append("[Control Panel] " + message);
    }

    public IReadOnlyList<string> Snapshot()
    {
        lock (_lock)
        {
            // Copies under the lock so callers can enumerate while other threads keep appending.
            return [.. _lines];
        }
    }

    public IReadOnlyList<string> Tail(int count)
    {
        lock (_lock)
        {
            // A count larger than the buffer, or zero or negative, is clamped: 15 lines with count
            // 20 skip 0 and return all 15.
            return [.. _lines.Skip(Math.Max(0, _lines.Count - count))];
        }
    }
}
