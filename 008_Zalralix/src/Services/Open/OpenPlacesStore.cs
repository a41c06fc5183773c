using System.Text.Json;
using System.Text.Json.Serialization;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Services.Open;

/// <summary>
/// The places the dialog remembers between sessions: folders the user pinned, folders reached
/// most recently, file systems the folder path has been typed against, where the dialog last was
/// and its preferences. One small JSON file next to the other settings, rewritten when it
/// changes — it is tiny, writes are rare, and keeping it in one document beside the layout means
/// a copied config directory reproduces the dialog exactly. Singleton: the dialog stays mounted
/// while hidden, so every opening shares one instance.
/// </summary>
public sealed class OpenPlacesStore
{
    /// <summary>More reachable than the list shows would only grow until it stopped being short.</summary>
    public const int RecentLimit = 12;
    public const int ServerLimit = 12;

    private readonly string          _filePath;
    private readonly Lock            _lock      = new();
    private readonly SemaphoreSlim   _writeGate = new(1, 1);
    private          State?          _state;

    public OpenPlacesStore(string configBasePath)
    {
        _filePath = Path.Combine(configBasePath, "open-places.json");
    }

    /// A place was pinned, unpinned, used or reached — the panel redraws.
    public event Action? Changed;

    /// <summary>
    /// Each list is copied under the lock, so a caller can enumerate it while another thread
    /// changes the store.
    /// </summary>
    public IReadOnlyList<string> Pinned     => Read(static state => state.Pinned.ToList());
    public IReadOnlyList<string> Recent     => Read(static state => state.Recent.ToList());
    public IReadOnlyList<string> Servers    => Read(static state => state.Servers.ToList());
    public string?               LastFolder => Read(static state => state.LastFolder);

    public bool   ImportableOnly { get => Read(static state => state.ImportableOnly); }
    public bool   OneTable       { get => Read(static state => state.OneTable); }
    public string SortColumn     => Read(static state => state.SortColumn);
    public bool   SortDescending => Read(static state => state.SortDescending);

    /// <summary>
    /// Pinned holds normalized paths, so the query is normalized too, and case is ignored so
    /// differently cased spellings of one folder match.
    /// </summary>
    public bool IsPinned(string folder) => Read(state => state.Pinned.Contains(FileSystemBrowser.Normalize(folder), StringComparer.OrdinalIgnoreCase));

    public void Pin(string folder) => Write(state =>
    {
        string normalized = FileSystemBrowser.Normalize(folder);
        // Duplicates are skipped without moving the entry, so Write sees no change and raises no
        // event.
        if (!state.Pinned.Contains(normalized, StringComparer.OrdinalIgnoreCase)) state.Pinned.Add(normalized);
    });

    public void Unpin(string folder) => Write(state =>
        state.Pinned.RemoveAll(pinned => string.Equals(pinned, FileSystemBrowser.Normalize(folder), StringComparison.OrdinalIgnoreCase)));

    /// <summary>An import actually happened there: it moves to the top of Recent.</summary>
    public void Used(string folder) => Write(state =>
    {
        string normalized = FileSystemBrowser.Normalize(folder);
        state.Recent.RemoveAll(recent => string.Equals(recent, normalized, StringComparison.OrdinalIgnoreCase));
        state.Recent.Insert(0, normalized);
        // The list is capped after insertion, so the oldest entries fall off the end: a thirteenth
        // folder drops the twelfth oldest.
        if (state.Recent.Count > RecentLimit) state.Recent.RemoveRange(RecentLimit, state.Recent.Count - RecentLimit);
        state.LastFolder = normalized;
        RememberServer(state, normalized);
    });

    /// <summary>A folder was only looked at — where the dialog is pointing now, nothing imported.</summary>
    public void Visited(string folder) => Write(state =>
    {
        // Visiting moves LastFolder and the server list but leaves Recent alone, which only Used
        // fills.
        state.LastFolder = FileSystemBrowser.Normalize(folder);
        RememberServer(state, state.LastFolder);
    });

    public void ForgetRecent(string folder) => Write(state =>
        state.Recent.RemoveAll(recent => string.Equals(recent, FileSystemBrowser.Normalize(folder), StringComparison.OrdinalIgnoreCase)));

    public void ForgetServer(string server) => Write(state =>
        state.Servers.RemoveAll(known => string.Equals(known, server, StringComparison.OrdinalIgnoreCase)));

    public void SetImportableOnly(bool value) => Write(state => state.ImportableOnly = value);
    public void SetOneTable(bool value) => Write(state => state.OneTable = value);
    public void SetSort(string column, bool descending) => Write(state =>
    {
        state.SortColumn = column;
        state.SortDescending = descending;
    });

    private static void RememberServer(State state, string folder)
    {
        // A folder with no server adds nothing, and a known server moves to the front instead of
        // repeating.
        string? server = FileSystemBrowser.Server(folder);
        if (server is null) return;
        state.Servers.RemoveAll(known => string.Equals(known, server, StringComparison.OrdinalIgnoreCase));
        state.Servers.Insert(0, server);
        if (state.Servers.Count > ServerLimit) state.Servers.RemoveRange(ServerLimit, state.Servers.Count - ServerLimit);
    }

    private T Read<T>(Func<State, T> read)
    {
        lock (_lock) return read(Load());
    }

    private void Write(Action<State> change)
    {
        lock (_lock)
        {
            State state  = Load();
            // The state is serialized before and after the change so that a no-op change raises no
            // event and writes nothing.
            string before = JsonSerializer.Serialize(state, OpenPlacesJsonContext.Default.State);
            change(state);
            string after = JsonSerializer.Serialize(state, OpenPlacesJsonContext.Default.State);
            if (before == after) return;                       // re-pinning a place already pinned changes nothing
        }
        // The event and the write start outside the lock, so handlers that read the store back
        // cannot deadlock on it.
        Changed?.Invoke();
        // The write is not awaited; callers that need the file current call Flush.
        _ = Persist();
    }

    /// <summary>Read the file once. A file that cannot be read starts the dialog with defaults, it must never stop it opening.</summary>
    private State Load()
    {
        // After the first load the in-memory state is authoritative, and the file is never reread.
        if (_state is not null) return _state;
        try
        {
            _state = File.Exists(_filePath)
                ? JsonSerializer.Deserialize(File.ReadAllText(_filePath), OpenPlacesJsonContext.Default.State) ?? new State()
                : new State();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _state = new State();
        }
        return _state;
    }

    /// <summary>Writes are serialized and go through a temporary file moved over the target, so the file
    /// is never half written when two of them overlap.</summary>
    private async Task Persist()
    {
        await _writeGate.WaitAsync();
        try
        {
            string json;
            // The snapshot is taken under the lock at write time, so a later write carries every
            // change made before it.
            lock (_lock) json = JsonSerializer.Serialize(Load(), OpenPlacesJsonContext.Default.State);

            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            string temporary = _filePath + ".tmp";
            await File.WriteAllTextAsync(temporary, json);
            // The move replaces the target in one step, so a reader sees either the old file or
            // the new one, never a partial write.
            File.Move(temporary, _filePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RLog.Warning(ex, "Could not persist the open dialog places to {Path}", [_filePath]);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>Wait until the last change has reached the file — for callers that must not outrun it, and for tests.</summary>
    public async Task Flush()
    {
        // Acquiring the gate waits out the write in progress; it is released at once because only
        // the wait is needed.
        await _writeGate.WaitAsync();
        _writeGate.Release();
    }

    /// <summary>The persisted document.</summary>
    public sealed class State
    {
        public List<string> Pinned      { get; set; } = new();
        public List<string> Recent      { get; set; } = new();
        public List<string> Servers     { get; set; } = new();
        public string?      LastFolder   { get; set; }
        public bool         ImportableOnly  { get; set; }

        /// <summary>One table for an Excel workbook instead of one table per worksheet: a single click opens it in a single step.</summary>
        public bool         OneTable        { get; set; } = true;
        public string       SortColumn      { get; set; } = "name";
        public bool         SortDescending  { get; set; }
    }
}
