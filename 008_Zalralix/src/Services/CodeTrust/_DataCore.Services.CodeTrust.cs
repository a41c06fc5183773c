using System.Collections.Concurrent;

namespace Zalralix.Services.CodeTrust;

/// <summary>Code that has been trusted for this run, keyed by the folder it was read from.</summary>
public sealed class SessionTrust
{
    /// <summary>
    /// Best-effort: records the code as trusted only if its folder watch is still alive and the code
    /// snapshot is not empty; otherwise stops trusting it.
    /// </summary>
    public void Confirm(string key, FolderWatch? watch, long seen, CodeSnapshot snapshot)
    {
        // Trust needs a live watch to confirm later changes against and some code to vouch for;
        // failing either check drops any earlier trust instead of keeping it stale.
        if (watch is not null && watch.Alive && snapshot.Count > 0)
            _trusted[key] = (watch, seen);
        else
            _trusted.TryRemove(key, out _);
    }

    /// <summary>True only for a real change by the code that was confirmed and has stayed intact since.</summary>
    public bool ApprovesChange(string key, FolderWatch? current)
        => current is not null && _trusted.TryGetValue(key, out var confirmed) && ReferenceEquals(confirmed.watch, current) && current.ReportedSince(confirmed.seen);

    /// <summary>True when the code has been trusted for this run.</summary>
    public bool Contains(string key) => _trusted.ContainsKey(key);

    /// <summary>Stops trusting code after it has been deleted.</summary>
    public void Forget(string key) => _trusted.TryRemove(key, out _);

    /// <summary>Forgets every trusted code.</summary>
    public void Clear() => _trusted.Clear();

    /// <summary>
    /// Keys compare ignoring case, so the same folder spelled in a different case maps to one
    /// entry.
    /// </summary>
    readonly ConcurrentDictionary<string, (FolderWatch watch, long seen)> _trusted = new(StringComparer.OrdinalIgnoreCase);
}
