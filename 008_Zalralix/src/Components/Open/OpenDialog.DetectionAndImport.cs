using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Zalralix.Services;
using Zalralix.Services.Open;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Components.Open;

/// <summary>
/// A file browser for opening measurements, with search, history, sortable columns and places.
/// </summary>
public partial class OpenDialog : ZalralixWindow, IAsyncDisposable
{
    /// <summary>
    /// What the dialog should browse and, optionally, the table to import into.
    /// </summary>
    [Parameter]
    public OpenDialogRequest Request { get; set; } = new();

    public override string Title { get; set; } = "Open measurements";
    public override int Width { get; set; } = 1180;
    public override int Height { get; set; } = 760;

    // At most three descriptions are read at the same time.
    private readonly SemaphoreSlim _detection = new(DetectionConcurrency, DetectionConcurrency);

    // Ends the descriptions and imports still running when the dialog goes away.
    private readonly CancellationTokenSource _lifetime = new();

    private readonly List<string> _back = [];
    private readonly List<string> _forward = [];
    private readonly List<TrayItem> _tray = [];
    private readonly HashSet<string> _importable = new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<Place> _places = [];
    private List<FileEntry> _visible = [];
    private string _search = "";
    private string _sortColumn = "name";
    private int _focus = -1;
    private int _anchor = -1;
    private string _pathText = "";

    // Opt-in toggle for the current selection: on, the files land in one combined table
    // ("United B6"); off, every file becomes its own table ("B6-01", "B6-02", …).
    private bool _oneTable = true;

    // Everything this session put tables on, in order, for the caller's completion.
    private readonly List<OpenedTable> _opened = [];

#pragma warning disable OM3055 // This callback keeps the open dialog alive until the import has finished.
    private Task<bool> ConfirmCloseAsync()
#pragma warning restore OM3055
    {
        if (!_importing)
        {
            // The caller learns the tables opened this session, in the order they were created.
            Completion?.TrySetResult(new OpenDialogResult(_opened.ToList()));
            return Task.FromResult(true);
        }

        // While importing, the close is refused and the import is cancelled; the dialog then
        // finishes once the queue has unwound.
        _closeAfterImport = true;
        CancelImport();
        _ = InvokeAsync(StateHasChanged);
        return Task.FromResult(false);
    }

    // Adds the paths to the tray and shows the folder the first of them came from.
    private Task ImportAsync(IReadOnlyList<string> paths) => InvokeAsync(async () =>
    {
        if (_importing)
        {
            return;
        }

        foreach (var path in paths)
        {
            await AddToTray(path, null);
        }

        // Only the first path decides the folder shown; paths must hold at least one entry,
        // because indexing an empty list throws.
        var folder = FileSystemBrowser.Parent(paths[0]);
        if (folder is not null)
        {
            await Navigate(folder, true);
        }

        StateHasChanged();
    });

    // Reads what an item is; a folder is expanded into its entries.
#pragma warning disable OM3050 // The probe is owned by the tray unit and finishes with the selection.
    private async Task DescribeAsync(TrayItem item)
    {
        item.State = TrayState.Detecting;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, item.Cancellation.Token);

        try
        {
            await _detection.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Window closed or selection replaced; the item is discarded.
            return;
        }

        try
        {
            var desc = await Measurements.DescribeImport(item.Path, cts.Token);
            item.IsContainer = desc.Kind is ImportItemKind.Dataset or ImportItemKind.Folder;

            if (desc.Kind == ImportItemKind.Folder)
            {
                await ExpandFolder(item, cts.Token);
            }
            else
            {
                ApplyDescription(item, desc);
            }
        }
        catch (OperationCanceledException)
        {
            // Window closed or selection replaced; the item is discarded.
            return;
        }
        catch (Exception ex)
        {
            item.Description = null;
            item.State = TrayState.Unsupported;
            item.Message = ex.Message;
        }
        finally
        {
            // This runs only after WaitAsync succeeded, so every release matches one acquired slot
            // and the count never goes above three.
            _detection.Release();
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task DescribeChildAsync(TrayItem folder, TrayItem child)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, folder.Cancellation.Token);
        try
        {
            await _detection.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // Skips children that were already described or that are no longer ready, for example
            // because they were queued for import in the meantime.
            if (child.State != TrayState.Ready || child.Description is not null)
            {
                return;
            }

            child.State = TrayState.Detecting;
            await InvokeAsync(StateHasChanged);

            var desc = await Measurements.DescribeImport(child.Path, cts.Token);
            // The description is applied only if the state was not changed while it was being
            // read, so a newer state is not overwritten.
            if (child.State == TrayState.Detecting)
            {
                ApplyDescription(child, desc);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled child goes back to ready, so a later pass can describe it again.
            child.State = TrayState.Ready;
        }
        catch (Exception ex)
        {
            child.State = TrayState.Unsupported;
            child.Message = ex.Message;
        }
        finally
        {
            _detection.Release();
        }

        await InvokeAsync(StateHasChanged);
    }
#pragma warning restore OM3050

    // Imports the ready items one at a time: all of them, or only those of one tray item.
#pragma warning disable OM3055 // The queue owns parser runners until every item has been imported.
    private async Task ImportTrayAsync(string? onlyPath)
#pragma warning restore OM3055
    {
        if (_importing || _waitingToImport)
        {
            return;
        }

        _waitingToImport = true;
        try
        {
            // Wait out the background descriptions first, so every item is attempted even when the
            // dialog's descriptions were still running.
            while (Detecting)
            {
                await Task.Delay(100, _lifetime.Token);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            _waitingToImport = false;
        }

        var items = (onlyPath is null
            ? Units.Where(unit => unit.State == TrayState.Ready).ToList()
            : _tray.Where(item => string.Equals(item.Path, onlyPath, StringComparison.OrdinalIgnoreCase))
                .SelectMany(item => item.ImportUnits)
                .Where(unit => unit.State == TrayState.Ready)
                .ToList()).ToList();

        // An entry both inside a selected folder and selected itself is one copy, not two.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The filter runs over a copy, so removing duplicates from items inside the loop is
        // allowed; the first unit with a given normalized entry path is kept and later ones are
        // skipped.
        foreach (var unit in items.Where(unit =>
                     !seen.Add(FileSystemBrowser.Normalize(unit.Description?.EntryPath ?? unit.Path))).ToList())
        {
            unit.State = TrayState.Skipped;
            unit.Message = L["Already in the selection through another item."];
            items.Remove(unit);
        }

        if (items.Count == 0)
        {
            return;
        }

        _importing = true;
        _menuFor = null;
        _importCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _stopRequested = false;
        foreach (var unit in items)
        {
            unit.State = TrayState.Waiting;
            unit.Progress = 0;
            unit.Message = null;
        }

        StateHasChanged();

        // When adding to a target or when one table is wanted, every item joins the same table.
        var joinsTarget = ShowsAddTarget || _oneTable;
        // A target bundle from the request always wins; otherwise, a joined import continues the
        // single table this session already opened, so a second import adds to it instead of
        // starting another.
        var bundleId = Request.TargetBundleId ??
                       (joinsTarget && _opened.Count == 1 ? _opened[0].BundleId : null);

        foreach (var unit in items)
        {
            // Stopping lets the running unit finish or cancel, and every unit after it is only
            // marked skipped without being attempted.
            if (_stopRequested || _importCts.IsCancellationRequested)
            {
                unit.State = TrayState.Skipped;
                continue;
            }

            unit.State = TrayState.Importing;
            await InvokeAsync(StateHasChanged);
            try
            {
                var id = await Measurements.ImportPath(
                    unit.Path,
                    unit.ImporterId,
                    _importCts.Token,
                    progress =>
                    {
                        unit.Progress = progress;
                        _ = InvokeAsync(StateHasChanged);
                    },
                    joinsTarget ? bundleId : Request.TargetBundleId);

                if (id is null)
                {
                    unit.State = TrayState.Failed;
                    unit.Message = L["Nothing was imported."];
                    continue;
                }

                unit.BundleId = id;
                unit.State = TrayState.Done;
                if (joinsTarget)
                {
                    // The first successful import creates the table and later units are added to
                    // it by passing this id; until one succeeds, units go in with no bundle.
                    bundleId = id;
                }

                // Units that joined one table return the same id, so the table is listed once,
                // under the name of the first unit that produced it.
                if (_opened.All(table => table.BundleId != id))
                {
                    _opened.Add(new OpenedTable(id, unit.Name));
                }

                // Remember the folder as recently used; for a container, the folder that holds it.
                var directory = Path.GetDirectoryName(unit.Path);
                if (directory is not null)
                {
                    // For a container, the folder that holds it is remembered instead of its own
                    // path, falling back to the directory name when there is no parent.
                    Store.Used(unit.IsContainer ? FileSystemBrowser.Parent(unit.Path) ?? directory : directory);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled token here means the whole queue was stopped, so the unit counts as
                // skipped; any other cancellation is reported as a cancellation of this one unit.
                unit.State = _importCts.IsCancellationRequested ? TrayState.Skipped : TrayState.Cancelled;
                unit.Message = _importCts.IsCancellationRequested ? null : L["The import was cancelled."];
            }
            catch (Exception ex)
            {
                unit.State = TrayState.Failed;
                // The expected failures carry messages fit to show.
                unit.Message = ex is NotSupportedException or InvalidDataException or UserMessageException
                    ? UserMessages.For(ex, L)
                    : $"{ex.GetType().Name}: {ex.Message}";
                RLog.Error(ex, "Open dialog: import of {Path} failed", unit.Path);
            }

            await InvokeAsync(StateHasChanged);
        }

        // "United B6" — a combined set is named from its own contents, once they are in.
        await NameCombinedTable(items, joinsTarget);

        _importing = false;
        _finished = true;
        // The dialog closes on its own only when every unit succeeded or a close was asked for
        // during the import; otherwise, it stays open so failures can be read.
        if (_closeAfterImport || items.All(unit => unit.State == TrayState.Done))
        {
            await Finish();
        }
        else
        {
            StateHasChanged();
        }
    }
}
