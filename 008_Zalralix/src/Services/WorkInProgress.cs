namespace Zalralix.Services;

/// <summary>
/// What the application is doing on a background thread at this moment, for a button to
/// ask before it switches off, so that work is not ended without the software saying so.
/// </summary>
public static class WorkInProgress
{
    private static readonly Lock Gate = new();

    /// <summary>What is running, keyed by a handle so that two jobs of the same description both show.</summary>
    private static readonly Dictionary<object, string> Running = [];

    /// <summary>
    /// Says something may be lost if the application is switched off now, until the
    /// returned value is disposed.
    /// </summary>
    public static IDisposable Begin(string description)
    {
        // A fresh object per call keys the entry, so identical descriptions stay separate and each
        // handle removes only its own entry.
        object handle = new();
        lock (Gate)
        {
            Running[handle] = description;
        }

        return new Handle(handle);
    }

    /// <summary>What is running right now, one entry per job.</summary>
    public static IReadOnlyList<string> Current
    {
        get
        {
            lock (Gate)
            {
                // A copy is taken under the lock, so callers can enumerate it while jobs start or
                // end.
                return [.. Running.Values];
            }
        }
    }

    private sealed class Handle(object token) : IDisposable
    {
        public void Dispose()
        {
            lock (Gate)
            {
                // Removing is idempotent, so disposing a handle twice does no harm.
                Running.Remove(token);
            }
        }
    }
}
