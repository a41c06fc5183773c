using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.ControlPanel.Localization;

namespace Jalsavo.ElementsHub.ControlPanel.ViewModels;

/// <summary>
/// View model for the console screen.
/// </summary>
public sealed class ConsoleViewModel : ViewModelBase
{
    /// <summary>
    /// Upper bound for both the full history and the visible list; older lines are dropped from the
    /// front once it is exceeded.
    /// </summary>
    private const int _capacity = 10000;
    private const int _recentCount = 6;

    /// <summary>
    /// Producer side may be any thread, so lines go through a concurrent queue and are only parsed
    /// and shown on the UI thread by the timer.
    /// </summary>
    private readonly ConcurrentQueue<string> _incoming = [];
    private readonly List<ConsoleLine> _all = [];
    private readonly ConsoleLineParser _parser = new();

    private int _levelFilter;
    private bool _isPaused;
    private int _pendingCount;
    private string _searchText = string.Empty;

    /// <summary>
    /// Initializes a new instance of <see cref="ConsoleViewModel"/>.
    /// </summary>
    /// <param name="buffer">The buffered local hub output.</param>
    public ConsoleViewModel(HubOutputBuffer buffer)
    {
        // Seed with what the buffer already holds so lines written before this view model existed
        // still appear.
        foreach (string line in buffer.Snapshot())
            _incoming.Enqueue(line);

        buffer.LineAdded += line => _incoming.Enqueue(line);

        // Batching every 100 ms keeps a burst of output to one collection update and one scroll
        // per tick instead of one per line.
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) => Flush();
        timer.Start();

        Loc.LanguageChanged += RaiseAll;
    }

    /// <summary>
    /// Raised when lines were appended to the visible collection.
    /// </summary>
    public event Action? LinesAppended;

    /// <summary>
    /// Gets the visible console lines.
    /// </summary>
    public ObservableCollection<ConsoleLine> Lines { get; } = [];

    /// <summary>
    /// Gets the most recent lines above the default level.
    /// </summary>
    public ObservableCollection<ConsoleLine> Recent { get; } = [];

    /// <summary>
    /// Gets a value indicating whether there are any recent lines.
    /// </summary>
    public bool HasRecent => Recent.Count > 0;

    /// <summary>
    /// Gets or sets the search text.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (Set(ref _searchText, value))
                Rebuild();
        }
    }

    /// <summary>
    /// Gets or sets the selected level filter.
    /// </summary>
    public int LevelFilter
    {
        get => _levelFilter;
        set
        {
            // Negative values are ignored, so a list control reporting no selection with -1 leaves
            // the current filter in place.
            if (value >= 0 && Set(ref _levelFilter, value))
                Rebuild();
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether updates are paused.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            if (!Set(ref _isPaused, value))
                return;

            // Lines held back while paused are not queued separately; resuming rebuilds from the
            // full history, which already contains them.
            if (!value)
            {
                _pendingCount = 0;
                Rebuild();
            }

            Raise(nameof(PauseLabel));
            Raise(nameof(CountText));
        }
    }

    /// <summary>
    /// Gets the pause or resume button label.
    /// </summary>
    public string PauseLabel => Loc.T(IsPaused ? "Console.Resume" : "Console.Pause");

    /// <summary>
    /// Gets the visible line count.
    /// </summary>
    public string CountText => IsPaused
        ? Loc.F("Console.Paused", _pendingCount)
        : Loc.F("Console.Lines", Lines.Count);

    private bool _hasLiveOutput = true;

    /// <summary>
    /// Gets or sets a value indicating whether the local hub output stream is available.
    /// </summary>
    public bool HasLiveOutput
    {
        get => _hasLiveOutput;
        set
        {
            if (Set(ref _hasLiveOutput, value))
                Raise(nameof(ShowAttachedHint));
        }
    }

    /// <summary>
    /// Gets a value indicating whether the attached-hub hint should be shown.
    /// </summary>
    public bool ShowAttachedHint => !HasLiveOutput;

    /// <summary>
    /// Returns the visible lines as plain text for export or copy.
    /// </summary>
    public string VisibleText() => string.Join(Environment.NewLine, Lines.Select(l => l.Text));

    private void Flush()
    {
        if (_incoming.IsEmpty)
            return;

        List<ConsoleLine> parsed = [];
        // Parsing must stay in arrival order because the parser carries the last level forward to
        // continuation lines.
        while (_incoming.TryDequeue(out string? line))
        {
            ConsoleLine cline = _parser.Parse(line);
            _all.Add(cline);
            parsed.Add(cline);
        }

        // History is trimmed before the recent list is computed, so recent entries always come
        // from the kept window.
        if (_all.Count > _capacity)
            _all.RemoveRange(0, _all.Count - _capacity);

        UpdateRecent();

        if (IsPaused)
        {
            // While paused only a count of matching lines is kept; the visible list is left
            // untouched.
            _pendingCount += parsed.Count(Matches);
            Raise(nameof(CountText));
            return;
        }

        List<ConsoleLine> visible = parsed.Where(Matches).ToList();
        if (visible.Count == 0)
            return;

        foreach (ConsoleLine line in visible)
            Lines.Add(line);

        // Removing one at a time raises a change per line; with a capacity of 10000 and a full
        // list, one new line costs one removal.
        while (Lines.Count > _capacity)
            Lines.RemoveAt(0);

        Raise(nameof(CountText));
        LinesAppended?.Invoke();
    }

    private void Rebuild()
    {
        Lines.Clear();
        foreach (ConsoleLine line in _all.Where(Matches))
            Lines.Add(line);

        Raise(nameof(CountText));
        LinesAppended?.Invoke();
    }

    /// <summary>
    /// Recent is rebuilt from history on every flush with new input, taking the last 6 lines whose
    /// level is not the enum default.
    /// </summary>
    private void UpdateRecent()
    {
        List<ConsoleLine> issues = _all
            .Where(l => l.Level != default)
            .TakeLast(_recentCount)
            .ToList();

        Recent.Clear();
        foreach (ConsoleLine line in issues)
            Recent.Add(line);

        Raise(nameof(HasRecent));
    }

    private bool Matches(ConsoleLine line)
    {
        // Filter 1 shows everything, 2 warnings and errors, 3 errors only; 0 and any other value
        // hide only debug lines.
        bool levelMatch = LevelFilter switch
        {
            1 => true,
            2 => line.Level is ConsoleLevel.Warning or ConsoleLevel.Error,
            3 => line.Level == ConsoleLevel.Error,
            _ => line.Level != ConsoleLevel.Debug
        };

        // An empty search matches every line; otherwise the match is a case-insensitive substring
        // test on the raw text.
        return levelMatch && (SearchText.Length == 0
            || line.Text.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
    }
}
