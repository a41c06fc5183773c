using System;
using System.Threading.Tasks;
using CorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components.Database;

/// <summary>
/// Scans the storage database for orphaned data - measurement rows and attachment files left
/// behind when tables were removed - and removes it. Afterwards the database file is compacted
/// so the space of the removed data is returned to the file system.
/// </summary>
public partial class OrphanCleanupDialog : CorDialog, IDisposable
{
    [Inject] IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] IStorageAnalysisService StorageService { get; set; } = null!;

    /// <summary>
    /// Optional handoff for the factory: completed with true when the database was modified
    /// so the caller can reload its model, false when nothing was cleaned. Without it the
    /// dialog can still be shown inline.
    /// </summary>
    [Parameter] public TaskCompletionSource<bool>? Completion { get; set; }

    public override string Title { get; set; } = "";
    public override int Width { get; set; } = 480;
    public override int Height { get; set; } = 400;

    /// <summary>
    /// Starts true so the first render shows the spinner before the scan result exists.
    /// </summary>
    bool _scanning = true;
    bool _cleaning;
    bool _compacting;
    double _progress;
    Jalsavo.DataVault.Entities.Business.Storage.OrphanScanResult? _scan;
    string? _finishedText;
    bool _changedAnything;

    protected override async Task OnInitializedAsync()
    {
        Title = L["Clean up storage"];
        _scan = await StorageService.ScanOrphans();
        _scanning = false;
    }

    async Task RunCleanup()
    {
        _cleaning = true;
        StateHasChanged();

        var progress = new Progress<double>(value =>
        {
            _progress = value;
            // Progress callbacks arrive from the worker thread, so the re-render is marshalled
            // back through InvokeAsync. The returned task is deliberately not awaited.
            _ = InvokeAsync(StateHasChanged);
        });
        // Cleanup and compaction run on the thread pool so the UI stays responsive. The spinner
        // and progress bar can render while they run.
        var result = await Task.Run(() => StorageService.CleanupOrphans(progress));

        _cleaning = false;

        // The orphaned rows are gone but their space stays in the file until it is compacted.
        var compacted = await Compact();
        _changedAnything = true;
        // The reported total adds the scanned orphan bytes to the space compaction returned.
        // Example: 2 MB removed plus 5 MB compacted shows 7 MB.
        _finishedText = L["Cleanup complete: {0} freed.", Helpers.ByteFormat.Format(result.TotalBytes + compacted)];
    }

    async Task RunCompactOnly()
    {
        var compacted = await Compact();
        // Compaction alone rewrites the file, so the caller is told to reload as well.
        _changedAnything = true;
        _finishedText = L["Compaction complete: {0} freed.", Helpers.ByteFormat.Format(compacted)];
    }

    async Task<long> Compact()
    {
        _compacting = true;
        StateHasChanged();
        var freed = await Task.Run(StorageService.CompactDatabase);
        _compacting = false;
        return freed;
    }

    async Task Finish()
    {
        Completion?.TrySetResult(_changedAnything);
        await Close();
    }

    /// <summary>
    /// Closing the dialog any other way still completes the handoff. TrySetResult ignores the call
    /// when Finish already set the result, so the caller never waits forever.
    /// </summary>
    public void Dispose() => Completion?.TrySetResult(_changedAnything);
}
