using System.IO;

namespace Zalralix.Services.CodeTrust;

/// <summary>
/// The set of <see cref="FolderWatch"/>es being maintained, corrected towards a wanted set
/// of folders whenever those folders change.
/// </summary>
public sealed class FolderWatches(Func<string, bool> isCode, Action<string> changed, Func<string, bool>? isSkippedFolder = null) : IDisposable
{
    public void Sync(IEnumerable<string> folders, Action<string, Exception>? failed = null)
    {
        // Everything in Sync runs under the one lock that Of, Covering and Dispose also take, so a
        // lookup never sees the set half corrected.
        using var scope = _lock.EnterScope();

        // Folders that no longer exist on disk are treated as unwanted, so their watches are
        // disposed below.
        var wanted = folders.Where(Directory.Exists).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Iterates over a copy, since entries are removed from the dictionary inside the loop.
        foreach (var (folder, watch) in _watches.ToList())
        {
            // A dead watch is disposed and dropped even when its folder is still wanted, so the
            // next loop creates a fresh one.
            if (wanted.Contains(folder) && watch.Alive)
                continue;

            watch.Dispose();
            _watches.Remove(folder);
        }

        foreach (var folder in wanted.Where(folder => !_watches.ContainsKey(folder)))
        {
            // One folder failing to watch neither aborts the sync nor leaves an entry; it is
            // reported through failed, when given, and retried on the next Sync.
            try
            {
                _watches[folder] = new FolderWatch(folder, isCode, changed, isSkippedFolder);
            }
            catch (Exception exception)
            {
                failed?.Invoke(folder, exception);
            }
        }
    }

    /// <summary>The maintained watch for <paramref name="folder"/>, or null when it is no longer maintained or has died.</summary>
    public FolderWatch? Of(string folder)
    {
        using var scope = _lock.EnterScope();
        return _watches.TryGetValue(folder, out var watch) && watch.Alive ? watch : null;
    }

    /// <summary>The maintained watch whose folder holds <paramref name="path"/>.</summary>
    public FolderWatch? Covering(string path)
    {
        using var scope = _lock.EnterScope();
        return _watches.Values.FirstOrDefault(watch => watch.Alive && IsSameOrInside(path, watch.Path));
    }

    /// <summary>True when <paramref name="candidate"/> is <paramref name="folder"/> itself or a file inside it.</summary>
    static bool IsSameOrInside(string candidate, string folder)
    {
        // Both sides are made full and stripped of a trailing separator, so "C:\a\" and "C:\a"
        // compare equal.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

        // Appending the separator keeps a sibling such as "C:\ab" from counting as inside "C:\a".
        return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        using var scope = _lock.EnterScope();
        foreach (var watch in _watches.Values)
            watch.Dispose();
        _watches.Clear();
    }

    readonly Dictionary<string, FolderWatch> _watches = new(StringComparer.OrdinalIgnoreCase);
    readonly Lock _lock = new();
}
