/*
 * Backs the tray of items waiting to be opened, the places sidebar and the import controls of the
 * open dialog. Items reach the tray from the system file and folder pickers, and folder groups are
 * expanded and their children described on background tasks. The tray's states drive the counts,
 * summaries and button labels shown here. After an import, a combined table may be renamed. Finish
 * and Cancel answer the awaiting caller with a snapshot of the opened tables. Disposal removes
 * only the handlers this window installed and stops all background work through the cancellation
 * sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorUI.Services;
using CorUI.Services.Window;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Open;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Components.Open;

/// <summary>
/// The window behind <b>File ▸ Open</b> and behind adding more tables to a visualisation.
/// </summary>
public partial class OpenDialog : ZalralixWindow, IAsyncDisposable
{
    // --- The tray view ---

    /// <summary>Every importable item in the tray, children included.</summary>
    private IEnumerable<TrayItem> Units => _tray.SelectMany(item => item.ImportUnits);

    /// <summary>The measurement files that will open, once each.</summary>
    private int ReadyCount => Units
        .Where(unit => unit.State == TrayState.Ready)
        .Select(unit => FileSystemBrowser.Normalize(unit.Description?.EntryPath ?? unit.Path))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();

    /// <summary>Whether anything is still being examined.</summary>
    private bool Detecting => _tray.Any(item => item.State == TrayState.Detecting)
        || _tray.Any(item => item.Children?.Any(child => child.State == TrayState.Detecting) == true);

    /// <summary>
    /// Needs just one Ready unit, without deduplicating as ReadyCount does, and stays false while
    /// an import runs so a second one cannot start.
    /// </summary>
    private bool CanOpen => !_importing && Units.Any(unit => unit.State == TrayState.Ready);

    /// <summary>Whether the table choice has anything to ask: more than one item, and no visualisation to add to.</summary>
    private bool ShowTableChoice => !ShowsAddTarget && ReadyCount > 1;

    /// <summary>Sets the choice here and the one remembered for next time.</summary>
    private void SetOneTable(bool value)
    {
        _oneTable = value;
        Store.SetOneTable(value);
    }

    /// <summary>
    /// Adds the picked files to the tray in picker order, then moves the browser to the folder of
    /// the first pick; any failure of the system dialog is logged and the tray keeps what it
    /// already had.
    /// </summary>
    private async Task PickWithSystemDialog()
    {
        try
        {
            // The filter lists the importable extensions in sorted order, so {".xml", ".csv"}
            // becomes "*.csv;*.xml", followed by an all-files entry.
            var patterns = _importable.Order().Select(extension => "*" + extension);
            var picked = await FilePicker.PickFilesAsync(new FilePickerOptions
            {
                Title = L["Choose measurement files"],
                AllowMultiple = true,
                InitialDirectory = _current,
                Filter = $"{L["Measurement files"]}|{string.Join(";", patterns)}|{L["All files"]}|*.*",
            }, default);

            foreach (var path in picked)
                await AddToTray(path, null);

            if (picked.Count > 0 && Path.GetDirectoryName(picked[0]) is { } folder)
                await Navigate(folder, true);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Open dialog: the system file dialog failed");
        }
    }

    /// <summary>
    /// The picked folder itself goes into the tray as one item, while the browser shows the
    /// folder's parent.
    /// </summary>
    private async Task PickFolderWithSystemDialog()
    {
        try
        {
            var picked = await FilePicker.PickFolderAsync(new FolderPickerOptions
            {
                Title = L["Choose a folder"],
                InitialDirectory = _current,
            }, default);

            // Nothing is added or navigated when no folder comes back.
            if (picked is not null)
            {
                await AddToTray(picked, null);
                if (FileSystemBrowser.Parent(picked) is { } parent)
                    await Navigate(parent, true);
            }
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Open dialog: the system folder dialog failed");
        }
    }

    // --- Finding what was dropped ---

    private async Task ExpandFolder(TrayItem folder, CancellationToken token)
    {
        // The walk is synchronous and can be slow; it runs off the thread the window draws on.
        var importable = _importable;
        // The filesystem walk runs on the thread pool with the folder's token, and the window's
        // state is only touched after the await.
        var (expansion, children) = await Task.Run(() =>
        {
            // Extensions are compared in lower case, and .xml counts only for manifest.xml in any
            // casing, so "Manifest.XML" passes while "data.xml" is left out even if .xml is
            // importable.
            var found = ImportDatasets.Expand(
                folder.Path,
                name =>
                {
                    var extension = Path.GetExtension(name).ToLowerInvariant();
                    return importable.Contains(extension) &&
                           (extension != ".xml" || string.Equals(name, "manifest.xml", StringComparison.OrdinalIgnoreCase));
                },
                3, 500, token);

            // Each found path becomes a Ready item flagged as a directory when it exists as one;
            // this existence check also runs on the background thread.
            return (found, found.Items.Select(path => new TrayItem(path, Directory.Exists(path))
            {
                State = TrayState.Ready,
            }).ToList());
        }, token);

        // Replace the list rather than filling it in place: one assignment Blazor renders from
        // cleanly, instead of elements arriving one by one while it is reading the collection.
        folder.Children = children;
        // The truncation flag makes ItemSubtitle say that only the first items are listed.
        folder.Truncated = expansion.Truncated;
        // An empty folder says so rather than opening onto nothing.
        folder.State = folder.Children.Count == 0 ? TrayState.Skipped : TrayState.Ready;
        folder.Message = folder.Children.Count == 0 ? L["Nothing in this folder can be imported."] : null;
    }

    /// <summary>
    /// Opens or folds a group. The first opening examines its children in the background.
    /// </summary>
    private void ToggleExpanded(TrayItem folder)
    {
        // Background description starts only on an opening click, once per group, and only when
        // the group has children.
        folder.Expanded = !folder.Expanded;
        if (!folder.Expanded || folder.ChildrenDetected || folder.Children is null)
            return;

        // The flag is set before the task starts, so a quick second open does not start a second
        // pass.
        folder.ChildrenDetected = true;
        // The loop works on a copy, so ResetFailed removing children or a new Children list cannot
        // disturb it.
        var children = folder.Children.ToList();
        _ = Task.Run(async () =>
        {
            foreach (var child in children)
            {
                // Cancellation is checked between children, so a description already running is
                // allowed to finish.
                if (_lifetime.IsCancellationRequested || folder.Cancellation.IsCancellationRequested)
                    return;
                // Children already described or no longer Ready, for example Failed or Done, are
                // passed over.
                if (child.Description is null && child.State == TrayState.Ready)
                    await DescribeChildAsync(folder, child);
            }
        });
    }

    /// <summary>
    /// Choosing an importer also closes the open menu.
    /// </summary>
    private void ChooseImporter(TrayItem item, string importerId)
    {
        item.ImporterId = importerId;
        _menuFor = null;
    }

    /// <summary>
    /// _menuFor holds the path of the one item whose menu is open: clicking that item again closes
    /// it, and clicking another moves it there.
    /// </summary>
    private void ToggleMenu(TrayItem item) => _menuFor = _menuFor == item.Path ? null : item.Path;

    private static void ToggleExcluded(TrayItem child) => child.Excluded = !child.Excluded;

    // --- Places ---

    private IEnumerable<Place> QuickAccess => _places.Where(place => place.Kind is
        PlaceKind.Desktop or PlaceKind.Documents or PlaceKind.Downloads or PlaceKind.Pictures or PlaceKind.Music or PlaceKind.Videos);

    private IEnumerable<Place> Drives => _places.Where(place => place.Kind is
        PlaceKind.FixedDrive or PlaceKind.RemovableDrive or PlaceKind.OpticalDrive);

    /// <summary>
    /// Mapped network drives, then the servers remembered for next time.
    /// </summary>
    private IEnumerable<Place> NetworkPlaces => _places
        .Where(place => place.Kind == PlaceKind.NetworkDrive)
        .Concat(Store.Servers.Select(server => new Place(server, server, PlaceKind.NetworkServer, null, null, null)));

    /// <summary>
    /// Only four kinds get localised names; Music, Videos and every other kind show the place's own
    /// name.
    /// </summary>
    private string PlaceName(Place place) => place.Kind switch
    {
        PlaceKind.Desktop => L["Desktop"],
        PlaceKind.Documents => L["Documents"],
        PlaceKind.Downloads => L["Downloads"],
        PlaceKind.Pictures => L["Pictures"],
        _ => place.Name,
    };

    /// <summary>
    /// Paths are normalised and compared ignoring case; with no current folder, no place is marked
    /// current.
    /// </summary>
    private bool IsCurrentPlace(string path) => _current is not null &&
        string.Equals(FileSystemBrowser.Normalize(_current), FileSystemBrowser.Normalize(path), StringComparison.OrdinalIgnoreCase);

    private bool IsPinned => _current is not null && Store.IsPinned(_current);

    private void TogglePin()
    {
        // Server roots are never pinned; otherwise the current folder's pin is flipped.
        if (_current is null || FileSystemBrowser.IsServerRoot(_current))
            return;

        if (Store.IsPinned(_current))
            Store.Unpin(_current);
        else
            Store.Pin(_current);
    }

    /// <summary>
    /// Gives 0 for a null place or a total that is missing or not positive; free bytes that are
    /// missing count as zero, so the drive shows as full. Total 100 with free 25 gives 0.75.
    /// </summary>
    private static double UsedFraction(Place place)
        => place?.TotalBytes is not > 0 ? 0 : 1 - (double)(place.FreeBytes ?? 0) / place.TotalBytes!.Value;

    // --- Importing ---

    private async Task NameCombinedTable(IReadOnlyList<TrayItem> units, bool oneTable)
    {
        // Every file this pass read, whether from a folder group or the top level.
        var done = units.Where(unit => unit.State == TrayState.Done).ToList();
        // Renaming applies only when new tables are being opened in one-table mode, at least two
        // files succeeded and exactly one table came out.
        if (ShowsAddTarget || !oneTable || done.Count < 2 || _opened.Count != 1)
            return;

        // Files from one folder are named after the folder; otherwise after the first one
        // and how many more there are.
        var folders = done.Select(unit => FileSystemBrowser.Parent(unit.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Three done files all in ...\Run7 give the folder's name; files from two folders, the
        // first named a.csv, give "a.csv and 2 more". A null parent also falls back to the second
        // form.
        var name = folders.Count == 1 && folders[0] is { } folder
            ? OpenDialogFormat.NameOf(folder)
            : L["{0} and {1} more", done[0].Name, done.Count - 1].Value;

        try
        {
            // The new name is saved to the stored bundle first, and only then is the local record
            // replaced, so Finish reports the name that was saved; on failure a warning is logged
            // and the old name stays.
            var bundle = await Measurements.GetMeasurementBundle(_opened[0].BundleId);
            if (bundle is not null)
            {
                bundle.Name = name;
                await Measurements.UpdateMeasurementBundle(bundle);
                _opened[0] = _opened[0] with { Name = name };
            }
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Open dialog: the combined table could not be renamed");
        }
    }

    /// <summary>
    /// Asks the running import to stop.
    /// </summary>
    private void CancelImport()
    {
        // Only the flag is set here; the running import has to notice it.
        _stopRequested = true;
    }

    /// <summary>
    /// The list is copied, so later changes to _opened do not reach the caller, and TrySetResult
    /// leaves an earlier answer in place.
    /// </summary>
    private async Task Finish()
    {
        // Answer with what the dialog has opened, not with the tray.
        Completion?.TrySetResult(new OpenDialogResult((IReadOnlyList<OpenedTable>)_opened.ToList()));
        await CloseWindow();
    }

    private async Task Cancel()
    {
        // While importing, Cancel only asks the import to stop and keeps the window open.
        if (_importing)
        {
            CancelImport();
            return;
        }

        // Outside an import, cancelling still returns the tables already opened, the same answer
        // Finish gives.
        Completion?.TrySetResult(new OpenDialogResult((IReadOnlyList<OpenedTable>)_opened.ToList()));
        await CloseWindow();
    }

    private void ResetFailed()
    {
        // Skipped items that carry a message, such as an empty folder, stay skipped; other skipped
        // items and failed ones become Ready again.
        foreach (var item in Units.Where(unit => unit.State == TrayState.Failed
                     || unit.State == TrayState.Skipped && unit.Message is null))
        {
            item.State = TrayState.Ready;
            item.Message = null;
        }
        // Done top-level files leave the tray, while folder groups stay and lose only their done
        // children.
        _tray.RemoveAll(item => item.State == TrayState.Done && !item.IsFolderGroup);
        foreach (var group in _tray.Where(item => item.IsFolderGroup))
            group.Children!.RemoveAll(child => child.State == TrayState.Done);
        _finished = false;
    }

    private int DoneCount => Units.Count(unit => unit.State == TrayState.Done);
    private int FailedCount => Units.Count(unit => unit.State == TrayState.Failed);

    /// <summary>
    /// Shares are checked first; folders show their localised dataset name or "Folder", and files
    /// without a known label show the bare extension in capitals, so ".abc" becomes "ABC".
    /// </summary>
    private string KindLabel(FileEntry entry)
    {
        if (entry.Kind == EntryKind.Share)
            return L["Network share"];

        return entry.Kind switch
        {
            EntryKind.Folder when entry.Dataset is not null => L[entry.Dataset],
            EntryKind.Folder => L["Folder"],
            _ => OpenDialogFormat.Kind(entry.Extension) is { } label
                ? L[label]
                : entry.Extension.TrimStart('.').ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Unreachable reads differently for a server root, and any other problem falls through to
    /// "does not exist".
    /// </summary>
    private string ProblemText(FolderListing listing) => listing.Problem switch
    {
        ListingProblem.AccessDenied => L["You have no access to this folder."],
        ListingProblem.TimedOut => L["The folder did not answer in time. A network location may be unreachable."],
        ListingProblem.Unreachable when FileSystemBrowser.IsServerRoot(listing.Path) =>
            L["No shares found on this server, or the server cannot be reached."],
        ListingProblem.Unreachable => L["This location cannot be reached."],
        _ => L["This folder does not exist."],
    };

    private string ConfidenceText(ImportConfidence confidence) => confidence switch
    {
        ImportConfidence.Certain => L["recognises the file"],
        ImportConfidence.Possible => L["may read it"],
        _ => L["does not recognise it"],
    };

    /// <summary>
    /// Device, Archive and Cxf all read as Built-in, and unlisted kinds read as Generic.
    /// </summary>
    private string OptionKindText(ImportOptionKind kind) => kind switch
    {
        // Built-ins are one word here.
        ImportOptionKind.Device => L["Built-in"],
        ImportOptionKind.Archive => L["Built-in"],
        ImportOptionKind.Cxf => L["Built-in"],
        ImportOptionKind.Porter => L["Porter"],
        _ => L["Generic"],
    };

    private string ItemSubtitle(TrayItem item)
    {
        if (item.IsFolderGroup)
        {
            // The count leaves out excluded children and children that are no longer Ready.
            var count = item.Children!.Count(child => child.State == TrayState.Ready && !child.Excluded);
            // When truncated, the text uses the total number of children, not the ready count.
            return item.Truncated
                ? L["First {0} items, the folder holds more", item.Children!.Count]
                : L.Plural(count, "{0} item to import", "{0} items to import");
        }

        // The kind, or else the folder the file is in, so a row is never blank.
        return item.Description?.Kind switch
        {
            ImportItemKind.Dataset => L["Dataset folder"],
            ImportItemKind.PartOfDataset when item.Description.DatasetFolder is { } dataset
                => L["Opens the dataset {0}", OpenDialogFormat.NameOf(dataset)],
            _ => FileSystemBrowser.Parent(item.Path) is { } parent ? OpenDialogFormat.NameOf(parent) : item.Path,
        };
    }

    private string SummaryText()
    {
        // Importer counts come from Ready units, and the item count comes from ReadyCount, which
        // counts each entry path once.
        var files = Units.Where(unit => unit.State == TrayState.Ready).ToList();
        if (files.Count == 0)
            return Detecting ? L["Examining the selection…"] : L["Nothing selected"];

        var items = ReadyCount;
        // Units without a chosen importer are left out; "3 items · 2 importers" appears only with
        // at least two distinct labels.
        var chosen = files.Select(unit => unit.Chosen?.Label).Where(label => label != null).Distinct().Count();
        return chosen <= 1
            ? L.Plural(items, "{0} item", "{0} items")
            : $"{L.Plural(items, "{0} item", "{0} items")} · {L.Plural(chosen, "{0} importer", "{0} importers")}";
    }

    private string OpenLabel()
    {
        // For example, three ready files give "Add (3)" when adding to a visualisation and "Open
        // (3)" otherwise.
        var items = ReadyCount;
        return ShowsAddTarget
            ? items > 1 ? L["Add ({0})", items] : L["Add"]
            : items > 1 ? L["Open ({0})", items] : L["Open selection"];
    }

    /// <summary>Interop that must not take the dialog down when the window is going with the page.</summary>
    private async Task SafeJs(string function, params object?[] arguments)
    {
        // Before the module has loaded, calls do nothing; the listed interop and cancellation
        // errors are swallowed, and any other exception still propagates.
        if (_module is null)
            return;

        try { await _module.InvokeVoidAsync(function, arguments); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the handlers this window set are taken off again.
        if (DropRouter.FilesDropped == _dropHandler)
            DropRouter.FilesDropped = null;

        // The close guard is compared too, and only while the window is available, so a guard from
        // another window survives.
        if (Window.IsAvailable && Window.Config.CloseGuard.Confirm == _closeGuard)
            Window.SetCloseGuard(null);

        // Cancelling the lifetime also ends any ToggleExpanded description loop at its next check.
        await _lifetime.CancelAsync();
        _listingCts?.Cancel();
        _importCts?.Cancel();

        if (_module is not null)
        {
            try
            {
                // The list element is detached before the module is disposed, and both steps
                // tolerate a page that is already gone.
                await _module.InvokeVoidAsync("detach", _listElement);
                await _module.DisposeAsync();
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException or TaskCanceledException or ObjectDisposedException) { }
        }

        // The self reference is released last, after the script module has been detached and
        // disposed.
        _selfReference?.Dispose();
    }
}
