namespace Zalralix.Services.CodeTrust;

using Jalsavo.SeltaVex.Logger;

/// <summary>
/// One folder watched for changes. What each consumer does when something changes is the
/// caller's business; all that's shared is the watcher itself and the decision of whether an
/// event means anything.
///
/// <para>
/// Alongside the events, a count never resets and <see cref="ReportedSince"/> waits briefly for
/// it to move, and a watcher error marks the watch as no longer <see cref="Alive"/>.
/// </para>
/// </summary>
public sealed class FolderWatch : IDisposable
{
    /// <summary>
    /// How long a call waits for a reported change before concluding there isn't one.
    /// </summary>
    public static TimeSpan EventGrace { get; set; } = TimeSpan.FromSeconds(2);

    private readonly FileSystemWatcher _watcher;
    private readonly Func<string, bool> _isCode;
    private readonly Func<string, bool>? _isSkippedFolder;
    private readonly Action<string> _changed;
    /// <summary>
    /// Only ever increases; readers compare it against an earlier reading rather than resetting it.
    /// </summary>
    private long _events;
    private bool _broken;
    private bool _disposed;
    private readonly object _gate = new();

    /// <summary>
    /// <paramref name="isSkippedFolder"/> vets each directory along a change or deletion's
    /// relative path and drops the event when any of them matches; the change's own last segment
    /// goes through <paramref name="isCode"/>.
    /// </summary>
    public FolderWatch(string path, Func<string, bool> isCode, Action<string> changed,
        Func<string, bool>? isSkippedFolder = null)
    {
        Path = path;
        _isCode = isCode;
        _isSkippedFolder = isSkippedFolder;
        _changed = changed;

        _watcher = new FileSystemWatcher(path)
        {
            IncludeSubdirectories = true,

            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                           | NotifyFilters.LastWrite,

            // Larger than the default 8KB, so bursts of changes don't overflow it.
            InternalBufferSize = 64 * 1024,
        };
        _watcher.Changed += OnEvent;
        _watcher.Created += OnEvent;
        _watcher.Deleted += OnEvent;
        _watcher.Renamed += OnEvent;
        _watcher.Error += OnError;
        _watcher.EnableRaisingEvents = true;
    }

    public string Path { get; }

    /// <summary>
    /// Events recorded since the watcher was created — compare with <see cref="ReportedSince"/> to
    /// ask whether anything changed while a caller's snapshot of the filesystem was being taken.
    /// </summary>
    public long Events { get { lock (_gate) return _events; } }

    /// <summary>
    /// Whether the watcher is still in working order. False after a recorded error or once
    /// disposed, which is the caller's cue to rebuild it on its next visit instead of trusting a
    /// count that will never move again.
    /// </summary>
    public bool Alive
    {
        get { lock (_gate) return !_broken && !_disposed; }
    }

    /// <summary>
    /// Record a change found by the caller's own re-validation — its fallback when the watcher
    /// can't be trusted.
    /// </summary>
    public void Record(string file) => Count(file);

    /// <summary>
    /// Whether any change was reported after <paramref name="seen"/> (an earlier <see
    /// cref="Events"/> reading), waiting up to <see cref="EventGrace"/> for a late one — an event
    /// arrives a little after the write that caused it. False when nothing was reported in time,
    /// or when the watcher is broken or disposed.
    /// </summary>
    public bool ReportedSince(long seen)
    {
        // The deadline is fixed before waiting, so wakeups that don't change the count still end
        // within EventGrace overall.
        var deadline = DateTime.UtcNow + EventGrace;
        lock (_gate)
        {
            // The loop re-checks after each wake because PulseAll also fires on errors, on
            // disposal and on unrelated events.
            while (!_broken && !_disposed && _events <= seen)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) return false;
                Monitor.Wait(_gate, remaining);
            }
            // Reached when the count moved or the watch broke; a broken or disposed watch answers
            // false, so its count isn't trusted.
            return !_broken && !_disposed;
        }
    }

    /// <summary>
    /// A change only counts when it can touch something the caller tracks: a code file, a new or
    /// deleted folder, or (for a rename) a file or folder that went away.
    /// </summary>
    private void OnEvent(object sender, FileSystemEventArgs args)
    {
        if (IsRelevant(args)) Count(args.FullPath);
    }

    private void Count(string path)
    {
        lock (_gate)
        {
            _events++;
            // Wakes every ReportedSince waiter so they can re-check the count.
            Monitor.PulseAll(_gate);
        }
        // Called outside the lock so a slow or re-entrant callback can't block waiters or
        // deadlock.
        _changed(path);
    }

    private bool IsRelevant(FileSystemEventArgs args)
    {
        if (Counts(args.FullPath, args.ChangeType == WatcherChangeTypes.Deleted)) return true;
        // A rename counts if the old name mattered too, since moving a code file away removes it.
        return args is RenamedEventArgs renamed && Counts(renamed.OldFullPath, gone: true);
    }

    /// <summary>A single path's name passing — and for a path that may no longer exist, where a file's
    /// name can't be told apart from a directory's, any extension-less name passing as well. Every
    /// folder a path passes through is vetted first.</summary>
    private bool Counts(string fullPath, bool gone)
    {
        // Both separators are split on so paths reported either way give the same segments.
        var segments = System.IO.Path.GetRelativePath(Path, fullPath).Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        // Every segment except the last is a parent folder; a match in any of them drops the
        // event.
        if (_isSkippedFolder is not null && segments[..^1].Any(_isSkippedFolder)) return false;
        var name = segments[^1];
        if (_isCode(name)) return true;
        // An existing folder counts unless it is skipped itself, since creating or removing it can
        // add or remove code beneath.
        if (Directory.Exists(fullPath)) return _isSkippedFolder is null || !_isSkippedFolder(name);
        // A deleted path can't be checked on disk, so an extension-less name is assumed possibly a
        // folder and counted.
        return gone && System.IO.Path.GetExtension(name).Length == 0;
    }

    private void OnError(object sender, ErrorEventArgs args)
    {
        // Marking broken and pulsing ends any ReportedSince wait at once with false.
        lock (_gate) { _broken = true; Monitor.PulseAll(_gate); }
        RLog.Warning("Watching {Path} failed, changes may have been missed: {Message}",
            Path, args.GetException().Message);
        // Tells the caller to re-check whatever it watches, since events may have been missed.
        _changed(this.Path);
    }

    public void Dispose()
    {
        // Repeat calls return early, so the watcher is disposed only once; pulsing releases
        // waiters before the watcher is torn down.
        lock (_gate) { if (_disposed) return; _disposed = true; Monitor.PulseAll(_gate); }
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
    }
}
