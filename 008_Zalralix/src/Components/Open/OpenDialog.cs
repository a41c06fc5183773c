using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using CorUI;
using CorUI.Controls;
using Zalralix.Services;
using Zalralix.Services.Open;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Components.Open;

/// <summary>
/// The measurement browser. Opened from File > Open, and from the add-data flows, which hand it a
/// target so it adds rather than opens. Picked entries go into the tray, where each one's importer
/// is chosen before it is imported
/// </summary>
/// <remarks>
/// <para>
/// Double-click puts a file in the tray, Enter imports, and Import does the importing. Ctrl-click
/// and Space pick more, so a multi-table import reads naturally: keep double-clicking the tables
/// you want and press Enter once
/// </para>
/// </remarks>
public partial class OpenDialog : ZalralixWindow, IAsyncDisposable
{
    private const int DetectionConcurrency = 3;

    private const int CompactTrayFrom = 6;

    private const string NetworkPrefix = @"\\";

    /// <summary>
    /// The open dialog and the result it will hand back, so a second <see cref="Show"/> while it
    /// is open brings it forward instead of opening another
    /// </summary>
    private static CorUI.WindowHandle? _openWindow;

    private static Task<OpenDialogResult>? _openResult;

    // --- State ---

    private string? _current;
    private FolderListing? _listing;

    /// <summary>The dataset the listing is inside</summary>
    private string? _currentDataset;

    /// <summary>The folder that is the top of <see cref="_currentDataset"/></summary>
    private string? _currentDatasetFolder;

    private bool _loading;
    private CancellationTokenSource? _listingCts;

    private bool _importableOnly;
    private bool _sortDescending;

    private bool _editingPath;
    private ElementReference _pathInput;
    private ElementReference _listElement;
    private ElementReference _breadcrumb;
    private string? _revealedPath;
    private ElementReference _searchInput;

    /// <summary>The JavaScript half of the dialog, which puts focus on what it should</summary>
    private IJSObjectReference? _module;

    private DotNetObjectReference<OpenDialog>? _selfReference;

    private bool _importing;
    private bool _finished;
    private CancellationTokenSource? _importCts;
    private bool _stopRequested;

    /// <summary>The tray item whose importer menu is open</summary>
    private string? _menuFor;

    private bool _focusPathAfterRender;
    private bool _focusListAfterRender;
    private bool _closeAfterImport;
    private bool _waitingToImport;

    /// <summary>What the window's drop target hands dropped files to</summary>
    private Func<IReadOnlyList<string>, Task>? _dropHandler;

    /// <summary>What the window's close button runs: false keeps the window open</summary>
    private Func<Task<bool>>? _closeGuard;

    /// <summary>
    /// What the tray was before the first click of a double-click, so only one of the two clicks
    /// puts the file in it
    /// </summary>
    private (string Path, List<TrayItem> Before)? _beforeClick;

    /// <summary>The measurements service, which names the importable extensions</summary>
    [Inject] private IMeasurementService? Measurements { get; set; }

    /// <summary>Where the dialog's result is handed back</summary>
    [Parameter] public TaskCompletionSource<OpenDialogResult>? Completion { get; set; }

    /// <summary>Reading folders and working out what files are</summary>
    [Inject] private FileSystemBrowser Browser { get; set; } = null!;

    /// <summary>The per-user places list, recent folders, and the state that lives between dialogs</summary>
    [Inject] private OpenPlacesStore Store { get; set; } = null!;

    /// <summary>The native picker the folder buttons open</summary>
    [Inject] private CorUI.Services.IFilePickerService FilePicker { get; set; } = null!;

    /// <summary>Localized strings</summary>
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    /// <summary>JavaScript interop, for the keyboard helper and focus handling</summary>
    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>The window-wide drop target that claims a drag over this window</summary>
    [Inject] private WindowDropRouter DropRouter { get; set; } = null!;

    /// <summary>This window: its title, and the hook its close button runs before closing</summary>
    [Inject] private CorUI.Services.Window.IWindowContext Window { get; set; } = null!;

    /// <summary>
    /// The dialog is not minimized; it closes with the X
    /// </summary>
    public override bool CanMinimize { get; set; } = false;

    public override bool ShowMinimizeButton { get; set; } = false;

    private bool ShowsAddTarget => Request.TargetBundleId != null;

    /// <summary>
    /// Opens the dialog and waits for what the caller should do. While the window is still open, a
    /// second call brings it forward and is answered with nothing rather than a second dialog. A
    /// window that closes without an import answers with nothing too
    /// </summary>
    public static async Task<OpenDialogResult> Show(OpenDialogRequest? request = null)
    {
        // Both must hold: a stored window whose result has completed belongs to a dialog that has
        // finished, and a new one is opened in its place.
        if (_openWindow != null && _openResult is { IsCompleted: false })
        {
            // The dialog is already open. Bring it to the foreground and answer this ask with nothing

            await _openWindow.Show();
            return new OpenDialogResult([]);
        }

        // Continuations run asynchronously so that completing the result from the window's Closed
        // continuation does not run the awaiting caller inline on that thread.
        var completion = new TaskCompletionSource<OpenDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The result task is stored before the window opens, so a second Show arriving while the
        // window is being created already finds an unfinished result.
        _openResult = completion.Task;
        _openWindow = await CorWindow.Open<OpenDialog>(dialog =>
        {
            dialog.Request = request ?? new OpenDialogRequest();
            dialog.Completion = completion;
        });

        // A close without an import answers with nothing

        _ = _openWindow.Closed.ContinueWith(_ => completion.TrySetResult(new OpenDialogResult([])),
            TaskScheduler.Default);
        return await completion.Task;
    }

    protected override async Task OnInitializedAsync()
    {
        Title = ShowsAddTarget
            ? L["Add measurements"]
            : L["Open measurements"];

        SetWindowTitle();

        // The X button goes through Cancel, so an import under way keeps the window open

        _closeGuard = ConfirmCloseAsync;
        // The guard is kept in a field, so the same delegate stays referenced for as long as the
        // dialog lives.
        Window.SetCloseGuard(_closeGuard);

        _dropHandler = ImportAsync;
        DropRouter.FilesDropped = _dropHandler;

        _importableOnly = Store.ImportableOnly;
        _oneTable = Store.OneTable;
        _sortColumn = Store.SortColumn;
        _sortDescending = Store.SortDescending;

        _places = await Task.Run(() => Browser.Places());

        // Which extensions have an importer: a file browser lists all of them, an importer
        // dispatches on a registered set

        try
        {
            foreach (var extension in await Measurements!.GetImportableExtensions())
            {
                _importable.Add(extension);
            }
        }
        catch (Exception exception)
        {
            // Nothing is then known to be importable; detection still runs on what is picked
            RLog.Warning(exception, "Open dialog: the importable extensions could not be read");
        }

        // Preselected items go in before the first navigation, so the importer menu below can find
        // the first of them.
        foreach (var path in Request.Preselected)
        {
            await AddToTray(path, null);
        }

        // Start where the request says, then where the last pick was, then where the user lives

        var start = Request.StartFolder
                    ?? Request.Preselected.Select(FileSystemBrowser.Parent).FirstOrDefault(value => value != null)
                    ?? Store.LastFolder
                    ?? _places.FirstOrDefault(place => place.Kind == PlaceKind.CommonDocuments)?.Path
                    ?? _places.FirstOrDefault()?.Path;

        if (start != null)
        {
            await Navigate(start, false);
        }

        // When the importer is to be chosen, its menu opens on the first tray item

        if (Request.ChooseImporter)
        {
            var first = _tray.FirstOrDefault();

            if (first != null)
            {
                _menuFor = first.Path;
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                _selfReference = DotNetObjectReference.Create(this);
                // The module import and attach run only on the first render, so the keyboard
                // helper and the self reference are created once per dialog.
                _module = await Js.InvokeAsync<IJSObjectReference>("import",
                    "./_content/Zalralix/Components/Open/OpenDialog.razor.js");
                await _module.InvokeVoidAsync("attach", _listElement, _selfReference);
            }
            catch (Exception exception) when (exception is JSException or JSDisconnectedException
                                                               or TaskCanceledException
                                                               or InvalidOperationException)
            {
                // Arrow keys simply do nothing; everything is still reachable with the mouse
                RLog.Warning(exception, "Open dialog: keyboard helper not loaded");
            }

            // Focus goes to the list after the first render even when the helper failed, since
            // focusing runs through SafeJs.
            _focusListAfterRender = true;
        }

        // The breadcrumb scrolls its end into view whenever the path changes, so a long path stays
        // legible

        if (!_editingPath && _module != null && _current != _revealedPath)
        {
            _revealedPath = _current;
            await SafeJs("revealEnd", _breadcrumb);
        }

        // Focusing the path input takes priority; a list focus asked for in the same render is
        // left pending for a later one.
        if (_focusPathAfterRender)
        {
            _focusPathAfterRender = false;
            await SafeJs("focusAndSelect", _pathInput);
        }
        else if (_focusListAfterRender)
        {
            _focusListAfterRender = false;
            await SafeJs("focus", _listElement);
        }
    }

    /// <summary>Puts <see cref="Title"/> in the window caption</summary>
    private async Task SetWindowTitle()
    {
        try
        {
            await Window.SetTitle(Title);
        }
        catch (Exception exception)
        {
            // The window goes without its caption
            RLog.Warning(exception, "Open dialog: the window caption could not be set");
        }
    }

    // --- Navigation ---

    private async Task Navigate(string path, bool remember = true)
    {
        var normal = FileSystemBrowser.NormalizeInput(path);

        if (string.IsNullOrEmpty(normal))
        {
            return;
        }

        // Going to the same folder, case aside, adds no history, and any new history step clears
        // the forward list.
        if (remember && _current != null && !string.Equals(_current, normal, StringComparison.OrdinalIgnoreCase))
        {
            _back.Add(_current);
            _forward.Clear();
        }

        await Load(normal);
    }

    private async Task Load(string path, string? focusName = null)
    {
        // A new load makes any still-unfinished one lose, so only the last click through the
        // breadcrumb gets to paint

        _listingCts?.Cancel();
        // Linked to the dialog's lifetime, so closing the window also cancels a listing still
        // being read.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _listingCts = cts;

        _current = path;
        _editingPath = false;
        _loading = true;
        _search = "";
        _focus = -1;
        _anchor = -1;
        StateHasChanged();

        FolderListing listing;

        try
        {
            // Taken whole rather than streamed, so the listing that lands is never partial

            listing = await Browser.List(path, false, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // The load unwinds here whether a newer load or the window itself asked it to
            return;
        }

        // A load that lost may still return, so it is recognised by its own token rather than by
        // the exception above

        if (cts.IsCancellationRequested)
        {
            return;
        }

        _listing = listing;

        // The listing may have landed somewhere other than asked, so the path is what it says

        _current = listing.Path;
        _loading = false;

        if (listing.Problem == ListingProblem.None)
        {
            // Looking upward means re-reading the directory chain, which on a share is a roundtrip
            // per ancestor, so it runs off-thread
            var (dataset, root) = await Task.Run(() => DatasetAround(listing.Path));

            _currentDataset = dataset;
            _currentDatasetFolder = root;
        }
        else
        {
            _currentDataset = null;
            _currentDatasetFolder = null;
        }

        if (listing.Problem == ListingProblem.None)
        {
            Store.Visited(listing.Path);
        }

        Refilter();

        if (focusName != null)
        {
            // Finding no match leaves focus at -1, which means no row is focused.
            _focus = _visible.FindIndex(entry => string.Equals(entry.Name, focusName, StringComparison.OrdinalIgnoreCase));
            _anchor = _focus;
            await ScrollToFocus();
        }

        _focusListAfterRender = true;
        StateHasChanged();
    }

    private async Task Back()
    {
        if (_back.Count == 0)
        {
            return;
        }

        var path = _back[^1];
        _back.RemoveAt(_back.Count - 1);

        if (_current != null)
        {
            _forward.Add(_current);
        }

        await Load(path);
    }

    private async Task Forward()
    {
        if (_forward.Count == 0)
        {
            return;
        }

        var path = _forward[^1];
        _forward.RemoveAt(_forward.Count - 1);

        if (_current != null)
        {
            _back.Add(_current);
        }

        await Load(path);
    }

    private async Task Up()
    {
        var parent = _current == null ? null : FileSystemBrowser.Parent(_current);

        if (parent == null)
        {
            return;
        }

        // The folder being left is focused in the parent's listing once it loads.
        var left = OpenDialogFormat.NameOf(_current);
        _back.Add(_current!);
        _forward.Clear();
        await Load(parent, left);
    }

    private Task Refresh()
    {
        return _current == null ? Task.CompletedTask : Load(_current);
    }

    private bool CanGoUp => _current != null && FileSystemBrowser.Parent(_current) != null;

    private void EditPath(string? prefill = null)
    {
        _revealedPath = null;
        _pathText = prefill ?? _current ?? "";
        _editingPath = true;
        _focusPathAfterRender = true;
    }

    private async Task OnPathKey(KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
        {
            await CommitPath();
        }
        else if (args.Key == "Escape")
        {
            _editingPath = false;
            _focusListAfterRender = true;
        }
    }

    private async Task CommitPath()
    {
        var normal = FileSystemBrowser.NormalizeInput(_pathText);

        if (string.IsNullOrEmpty(normal))
        {
            _editingPath = false;
            return;
        }

        // A file opens its folder and goes into the tray; anything else is simply where it goes
        var kind = await Browser.Probe(normal, _lifetime.Token);

        if (kind == EntryKind.File)
        {
            // A typed file path opens its folder first, so the focus lookup below searches the new
            // listing.
            await Navigate(Path.GetDirectoryName(normal)!);
            await AddToTray(normal, null);
            _focus = _visible.FindIndex(entry => string.Equals(entry.Path, normal, StringComparison.OrdinalIgnoreCase));
            _anchor = _focus;
        }
        else
        {
            await Navigate(normal);
        }
    }

    private void OnPathBlur()
    {
        if (_editingPath)
        {
            _editingPath = false;
        }
    }

    // --- The listing and the tray ---

    /// <summary>
    /// The dataset this path is inside, and the folder that is its top, where it is inside one.
    /// The path itself and at most two ancestors are checked, since on a share each level is a
    /// roundtrip
    /// </summary>
    private static (string? Dataset, string? Folder) DatasetAround(string path)
    {
        var ancestor = path;

        // The path is levels 0, then its parent and grandparent, so at most three folders are
        // checked; the loop also stops when Parent runs out at a root.
        for (var levels = 0; levels <= 2 && !string.IsNullOrEmpty(ancestor); ancestor = FileSystemBrowser.Parent(ancestor), levels++)
        {
            var dataset = ImportDatasets.LooksLikeDataset(ancestor);

            if (dataset != null)
            {
                return (dataset, ancestor);
            }
        }

        return (null, null);
    }

    private void Refilter()
    {
        var filter = OpenDialogFormat.NameFilter(_search);

        var matched = (_listing?.Entries ?? []).Where(entry => filter(entry.Name));

        if (_importableOnly)
        {
            // Folders stay visible under the importable-only filter, so it is still possible to
            // navigate into them.
            matched = matched.Where(entry => entry.IsContainer || IsImportable(entry));
        }

        _visible = OpenDialogFormat.Sort(matched, _sortColumn, _sortDescending).ToList();

        // A shorter list pulls focus and anchor back to its last row, or to -1 when the list is
        // empty.
        if (_focus >= _visible.Count)
        {
            _focus = _visible.Count - 1;
        }

        if (_anchor >= _visible.Count)
        {
            _anchor = _visible.Count - 1;
        }
    }

    private bool IsImportable(FileEntry entry)
    {
        if (entry.Kind != EntryKind.File || !_importable.Contains(entry.Extension))
        {
            return false;
        }

        // A bare .xml is only importable as a measurement when it is the manifest of a bundle

        return entry.Extension != ".xml" || string.Equals(entry.Name, "manifest.xml", StringComparison.OrdinalIgnoreCase);
    }

    private void OnSearch(ChangeEventArgs args)
    {
        _search = args.Value?.ToString() ?? "";
        _focus = -1;
        Refilter();
    }

    private void ClearSearch()
    {
        _search = "";
        Refilter();
        _focusListAfterRender = true;
    }

    private void ToggleImportableOnly()
    {
        _importableOnly = !_importableOnly;
        Store.SetImportableOnly(_importableOnly);
        Refilter();
    }

    private void SortBy(string column)
    {
        if (_sortColumn == column)
        {
            _sortDescending = !_sortDescending;
        }
        else
        {
            _sortColumn = column;
            // A new column starts descending for dates and sizes and ascending for the rest;
            // choosing the same column again flips it.
            _sortDescending = column is "modified" or "size"; // Dates and sizes start biggest/newest first
        }

        Store.SetSort(_sortColumn, _sortDescending);
        Refilter();
    }

    private string SortClass(string column)
    {
        return _sortColumn != column ? "" : _sortDescending ? "sorted desc" : "sorted asc";
    }

    /// <summary>How many rows in the current listing would be worth selecting if asked to</summary>
    private int ImportableCount => _listing?.Entries.Count(entry => IsImportable(entry) || entry.Dataset != null) ?? 0;

    private bool InTray(string path) => _tray.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));

    private async Task OnRowClick(MouseEventArgs args, int index)
    {
        if (_importing || index < 0 || index >= _visible.Count)
        {
            return;
        }

        var entry = _visible[index];

        if (args.ShiftKey && _anchor >= 0)
        {
            var from = Math.Min(_anchor, index);
            var to = Math.Max(_anchor, index);

            if (!args.CtrlKey && !args.MetaKey)
            {
                // A plain shift-click replaces the listed picks with the range; with Ctrl or Cmd
                // the range adds to what is picked.
                RemoveListedFromTray(null);
            }

            for (var i = from; i <= to; i++)
            {
                await AddToTray(_visible[i].Path, _visible[i]);
            }
        }
        else if (args.CtrlKey || args.MetaKey)
        {
            await Toggle(entry);
            _anchor = index;
        }
        else
        {
            // The second click of a double-click keeps what the tray was before the first one

            var secondClick = args.Detail > 1
                              && _beforeClick is { } before
                              && string.Equals(before.Path, entry.Path, StringComparison.OrdinalIgnoreCase);

            if (!secondClick)
            {
                // The snapshot is a copy of the list, so later tray changes do not alter what
                // RestoreBeforeClick puts back.
                _beforeClick = (entry.Path, _tray.ToList());
            }

            // A plain click leaves only this row picked among the listing, while picks from other
            // folders stay.
            RemoveListedFromTray(entry.Path);
            await AddToTray(entry.Path, entry);
            _anchor = index;
        }

        _focus = index;
    }

    private async Task OnCheckbox(int index)
    {
        if (_importing || index < 0 || index >= _visible.Count)
        {
            return;
        }

        await Toggle(_visible[index]);
        _focus = index;
        _anchor = index;
    }

    private async Task OnRowDoubleClick(int index)
    {
        if (_importing || index < 0 || index >= _visible.Count)
        {
            return;
        }

        var entry = _visible[index];

        // A folder is opened, so what its clicks put in the tray goes; a file stays picked
        RestoreBeforeClick(entry.Path, !entry.IsContainer);

        if (entry.IsContainer)
        {
            await Navigate(entry.Path);
            return;
        }

        await AddToTray(entry.Path, entry);
        _anchor = index;
        _focus = index;
    }

    private void RestoreBeforeClick(string path, bool keep)
    {
        if (_beforeClick is { } before && string.Equals(before.Path, path, StringComparison.OrdinalIgnoreCase))
        {
            // Items count as added by reference: they are the TrayItem objects the clicks created,
            // so equal paths from before are not confused with them.
            var added = _tray.Where(item => !before.Before.Contains(item)).ToList();
            var kept = keep
                ? added.FirstOrDefault(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))
                : null;

            // Each added item that is dropped has its detection cancelled, so a discarded
            // detection does not go on running.
            foreach (var item in added.Where(item => !ReferenceEquals(item, kept)))
            {
                item.Cancellation.Cancel();
            }

            _tray.Clear();
            _tray.AddRange(before.Before.Where(item => !item.Cancellation.IsCancellationRequested || item.Description != null));

            // Items whose detection the first click cancelled go back in as new items, so they are detected again
            foreach (var item in before.Before.Where(item => item.Cancellation.IsCancellationRequested && item.Description == null))
            {
                _ = AddToTray(item.Path, _listing?.Entries.FirstOrDefault(entry => string.Equals(entry.Path, item.Path, StringComparison.OrdinalIgnoreCase)));
            }

            if (kept != null)
            {
                _tray.Add(kept);
            }
        }

        // The snapshot is cleared whether or not it matched, so a later double-click on another
        // row cannot restore a stale tray.
        _beforeClick = null;
    }

    private async Task Toggle(FileEntry entry)
    {
        if (InTray(entry.Path))
        {
            RemoveFromTray(entry.Path);
        }
        else
        {
            await AddToTray(entry.Path, entry);
        }
    }

    /// <summary>Takes out of the tray what is in the current listing, bar <paramref name="except"/></summary>
    private void RemoveListedFromTray(string? except)
    {
        if (_listing == null)
        {
            return;
        }

        var listed = _listing.Entries.Select(entry => entry.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        RemoveWhere(item => listed.Contains(item.Path) && !string.Equals(item.Path, except, StringComparison.OrdinalIgnoreCase));
    }

    private async Task SelectAll()
    {
        // Only importable files and datasets are added; folders that are not datasets are left
        // out.
        foreach (var entry in _visible.Where(entry => IsImportable(entry) || entry.Dataset != null))
        {
            await AddToTray(entry.Path, entry);
        }
    }

    private void SelectNone()
    {
        RemoveListedFromTray(null);
    }

    /// <summary>The keys the list's keyboard helper passes on</summary>
    [JSInvokable]
    public async Task OnKey(string key, bool shift, bool ctrl, bool alt)
    {
        if (_importing)
        {
            return;
        }

        switch (key)
        {
            case "ArrowDown":
                await MoveFocus(1, shift);
                break;
            // The guarded case must come before plain ArrowUp, since the first matching case wins.
            case "ArrowUp" when alt:
                await Up();
                break;
            case "ArrowUp":
                await MoveFocus(-1, shift);
                break;
            case "PageDown":
                await MoveFocus(10, shift);
                break;
            case "PageUp":
                await MoveFocus(-10, shift);
                break;
            case "Home":
                await MoveFocus(-_visible.Count, shift);
                break;
            case "End":
                await MoveFocus(_visible.Count, shift);
                break;
            case "ArrowLeft" when alt:
                await Back();
                break;
            case "ArrowRight" when alt:
                await Forward();
                break;
            case "Backspace":
                await Up();
                break;
            case " ":
                if (_focus >= 0 && _focus < _visible.Count)
                {
                    await Toggle(_visible[_focus]);
                    _anchor = _focus;
                }

                break;
            // Ctrl+Enter imports the tray as it is, without adding the focused row.
            case "Enter" when ctrl:
                await ImportTrayAsync(null);
                break;
            case "Enter":
                if (_focus >= 0 && _focus < _visible.Count && _visible[_focus].IsContainer)
                {
                    await Navigate(_visible[_focus].Path);
                }
                else
                {
                    // The focused file goes into the tray if it is not there yet, then the tray is imported

                    if (_focus >= 0 && _focus < _visible.Count && !InTray(_visible[_focus].Path))
                    {
                        await AddToTray(_visible[_focus].Path, _visible[_focus]);
                    }

                    await ImportTrayAsync(null);
                }

                break;
            case "a" when ctrl:
                await SelectAll();
                break;
            case "l" when ctrl:
            case "F4":
                EditPath();
                break;
            case "f" when ctrl:
                await SafeJs("focus", _searchInput);
                break;
            case "F5":
                await Refresh();
                break;
            // Escape steps back one layer at a time: menu first, then search text, then the
            // dialog.
            case "Escape":
                if (_menuFor != null)
                {
                    _menuFor = null;
                }
                else if (_search.Length > 0)
                {
                    ClearSearch();
                }
                else
                {
                    await Cancel();
                }

                break;
            default:
                // A single printed character without Ctrl or Alt jumps by letter; Shift is
                // allowed, so capitals still jump.
                if (key.Length == 1 && !ctrl && !alt)
                {
                    await JumpToLetter(key);
                }

                break;
        }

        // The call comes from JavaScript, outside Blazor's event handling, so the render is asked
        // for here.
        StateHasChanged();
    }

    [JSInvokable]
    public async Task OnEscape()
    {
        if (_menuFor != null)
        {
            _menuFor = null;
            StateHasChanged();
        }
        else if (!_importing)
        {
            await Cancel();
        }
    }

    private async Task MoveFocus(int delta, bool extend)
    {
        if (_visible.Count == 0)
        {
            return;
        }

        // With nothing focused, down starts from the top and up from the bottom

        var from = _focus < 0 ? delta > 0 ? -1 : _visible.Count : _focus;
        // Clamped, so Home and End, which pass minus or plus the row count, land on the first and
        // last rows, and a page step past either end stops there.
        var next = Math.Clamp(from + delta, 0, _visible.Count - 1);
        _focus = next;

        if (extend)
        {
            // Without an anchor, a shift move starts a range from the row it lands on.
            if (_anchor < 0)
            {
                _anchor = next;
            }

            // Extending rebuilds the range: what the listing had in the tray goes, then anchor to
            // focus is added, so shrinking the range drops rows.
            RemoveListedFromTray(null);

            for (var i = Math.Min(_anchor, next); i <= Math.Max(_anchor, next); i++)
            {
                await AddToTray(_visible[i].Path, _visible[i]);
            }
        }
        else
        {
            _anchor = next;
        }

        await ScrollToFocus();
    }

    /// <summary>Moves the focus to the next row whose name starts with the letter typed</summary>
    private async Task JumpToLetter(string letter)
    {
        if (_visible.Count == 0)
        {
            return;
        }

        for (var step = 1; step <= _visible.Count; step++)
        {
            // The search starts one past the focus and wraps; with 5 rows and focus 3 it checks 4,
            // 0, 1, 2, 3, so the focused row is checked last.
            var index = (Math.Max(_focus, 0) + step) % _visible.Count;

            if (_visible[index].Name.StartsWith(letter, StringComparison.CurrentCultureIgnoreCase))
            {
                _focus = index;
                _anchor = index;
                await ScrollToFocus();
                return;
            }
        }
    }

    private async Task ScrollToFocus()
    {
        if (_focus >= 0)
        {
            await SafeJs("scrollToRow", _listElement, _focus);
        }
    }

    private async Task AddToTray(string path, FileEntry? entry)
    {
        // A server root is somewhere to go, not something to import

        if (InTray(path) || entry?.Kind == EntryKind.Share && FileSystemBrowser.IsServerRoot(path))
        {
            return;
        }

        // Adding anything clears the finished state, so the tray can be imported again.
        _finished = false;
        var item = new TrayItem(path, entry?.IsContainer ?? false) { CloudOnly = entry?.CloudOnly ?? false };
        _tray.Add(item);
        StateHasChanged();

        // Detection runs on its own; the row shows how it goes
        _ = DescribeAsync(item);
        await Task.CompletedTask;
    }

    private void RemoveFromTray(string path)
    {
        RemoveWhere(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    private void ClearTray()
    {
        RemoveWhere(_ => true);
    }

    private void RemoveWhere(Predicate<TrayItem> match)
    {
        // Items being imported or already imported are never removed, so a removal during an
        // import leaves them in the tray.
        foreach (var item in _tray.Where(item => match(item) && item.State is not (TrayState.Importing or TrayState.Done)).ToList())
        {
            item.Cancellation.Cancel();
            _tray.Remove(item);
        }

        // The importer menu closes when its item has gone, so it never points at a path no longer
        // in the tray.
        if (_menuFor != null && !InTray(_menuFor))
        {
            _menuFor = null;
        }
    }

    private static void ApplyDescription(TrayItem item, ImportDescription description)
    {
        item.Description = description;
        item.Name = description.DisplayName;
        item.ImporterId = description.RecommendedId;
        item.State = description.CanImport ? TrayState.Ready : TrayState.Unsupported;
        item.Message = description.Problem;
    }
}
