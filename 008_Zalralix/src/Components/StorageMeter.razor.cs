/*
 * Shows a drive-usage meter for the vault. One bar is split into database, recycle-bin and
 * other-file segments, with a legend and an optional recycle-bin button. Data is loaded once
 * during initialization and then every five minutes by a timer loop that runs until Dispose
 * cancels it. The meter also reloads the bin size whenever the recycle-bin service raises Changed.
 * Refresh and LoadBinSize write the shared fields that BuildRenderTree reads. Nothing is drawn
 * until an overview with a non-zero drive total has loaded.
 */
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Jalsavo.SeltaVex.Logger;
using CorUI;
using InfiniLore.Lucide;
using Jalsavo.DataVault.Entities.Business.RecycleBin;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Services;

namespace Zalralix.Components;

public class StorageMeter(): ComponentBase, IDisposable {
    [Inject]
    private IStorageAnalysisService StorageService { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    [Inject]
    private IRecycleBinService RecycleBin { get; set; } = null!;

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Free space below this share of the drive (10%) marks the meter as low.
    /// </summary>
    private const double LowFreeShare = 0.1;
    private const string Scope = "b-tapp1j2hiy";

    /// <summary>
    /// Cancelled in Dispose to end the periodic refresh loop.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    private RecycleBinSize? _bin;
    private VaultStorageOverview? _overview;
    /// <summary>
    /// Set while a refresh is running, so that overlapping calls are dropped rather than queued.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Used space is total minus free, with negative results clamped to 0. It is 0 before any
    /// overview loads.
    /// </summary>
    private long UsedBytes => _overview is null ? 0 : Math.Max(0, _overview.DriveTotalBytes - _overview.DriveFreeBytes);
    /// <summary>
    /// For example, a 500 GB drive with 40 GB free has a free share of 0.08, so it counts as low. A
    /// zero total never counts as low.
    /// </summary>
    private bool IsLow => _overview is { DriveTotalBytes: > 0 } overview && (double)_overview.DriveFreeBytes / overview.DriveTotalBytes < LowFreeShare;
    
    protected override async Task OnInitializedAsync() {
        RecycleBin.Changed += OnBinChanged;
        await Refresh();
        // Not awaited, so initialization finishes after the first load while the loop keeps
        // running in the background.
        RefreshPeriodically(_cancellation.Token);
    }

    private async Task RefreshPeriodically(CancellationToken cancellationToken) {
        using var timer = new PeriodicTimer(RefreshInterval);
        try {
            while (await timer.WaitForNextTickAsync(cancellationToken)) {
                // Each tick runs Refresh through the component's dispatcher.
                await InvokeAsync(Refresh);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task Refresh() {
        if (_loading) {
            return;
        }

        _loading = true;
        try {
            _overview = await StorageService.GetOverview();
            await LoadBinSize();
        }
        catch (Exception ex) {
            // When the overview fails, it is cleared, which hides the whole meter. LoadBinSize
            // handles its own errors, so any exception reaching this point comes from GetOverview.
            RLog.Warning(ex, "Storage meter could not read the disk space.");
            _overview = null;
        }
        finally {
            _loading = false;
        }

        StateHasChanged();
    }

    private string Percent(long bytes) {
        // The share is taken of the whole drive, clamped to between 0 and 100%, and written with
        // invariant culture so the CSS width always uses a dot. For example, 123 of 1000 bytes
        // gives "12.3%". A drive total of zero gives "0%".
        var share = _overview is { DriveTotalBytes: > 0 } overview ? (double)bytes / overview.DriveTotalBytes : 0;
        return (Math.Clamp(share, 0, 1) * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    private static string DriveLabel(VaultStorageOverview overview)
        => overview.DriveName?.TrimEnd('\\', '/') ?? "";

    private string Tooltip(VaultStorageOverview overview, long vaultBytes, long otherBytes) =>
        string.Join(
            Environment.NewLine,
            overview.VaultPath,
            L["Database: {0}", ByteFormat.Format(vaultBytes)],
            L["Other files: {0}", ByteFormat.Format(otherBytes)],
            L["Free: {0}", ByteFormat.Format(overview.DriveFreeBytes)],
            L["Click to open the database browser"]);

    private async Task LoadBinSize() {
        try {
            // When the recycle bin is unavailable or cannot be read, _bin is null. That hides the
            // bin button and gives the bin segment a width of 0.
            _bin = RecycleBin.IsAvailable
                ? await RecycleBin.GetSize()
                : null;
        }
        catch (Exception ex) {
            RLog.Warning("Storage meter could not read the recycle bin: {Message}", ex.Message);
            _bin = null;
        }
    }

    private void OnBinChanged() {
        // The Changed event may be raised outside the component's dispatcher, so the update is
        // marshalled through InvokeAsync. The returned task is discarded.
        _ = InvokeAsync(async () => {
            await LoadBinSize();
            StateHasChanged();
        });
    }

    private async Task OpenDatabaseBrowser() {
        await CorWindow.OpenOrShow<Pages.DatabaseBrowser>();
        // Reloads once OpenOrShow completes.
        await Refresh();
    }

    private static Task OpenRecycleBin()
        => CorWindow.OpenOrShow<Pages.RecycleBin>();

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        if (_overview is not { DriveTotalBytes: > 0 } overview) {
            return;
        }

        // The database size is capped at used space, other files take the remainder, and the bin
        // is capped at the database size. This keeps every segment width at zero or above. For
        // example, with a total of 1000, free 400, database 250 and bin 50: used is 600, the vault
        // segment is 200 (20%), the bin is 5%, and other is 350 (35%), filling 60% of the bar.
        var vaultBytes = Math.Min(overview.TotalBytes, UsedBytes);
        var otherBytes = UsedBytes - vaultBytes;
        var binBytes = Math.Min(_bin?.Bytes ?? 0, vaultBytes);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storage-meter-block");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        // A null is concatenated as an empty string, so the class is just "storage-meter " when
        // space is not low.
        builder.AddAttribute(5, "class", "storage-meter " + (IsLow ? "low" : null));
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDatabaseBrowser));
        builder.AddAttribute(7, "title", Tooltip(overview, vaultBytes, otherBytes));
        builder.AddAttribute(8, Scope);

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "storage-meter-heading");
        builder.AddAttribute(11, Scope);
        builder.OpenComponent<LucideIcon>(12);
        builder.AddComponentParameter(13, "Name", "hard-drive");
        builder.AddComponentParameter(14, "Size", 12);
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n            ");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, Scope);
        builder.AddContent(18, L["Drive {0}", DriveLabel(overview)].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n        ");

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "storage-meter-bar");
        builder.AddAttribute(22, "role", "meter");
        builder.AddAttribute(23, "aria-valuemin", "0");
        builder.AddAttribute(24, "aria-valuemax", overview.DriveTotalBytes);
        builder.AddAttribute(25, "aria-valuenow", UsedBytes);
        builder.AddAttribute(26, "aria-label", L["Disk space in use"].Value);
        builder.AddAttribute(27, Scope);
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "segment vault");
        builder.AddAttribute(30, "style", "width: " + Percent(vaultBytes - binBytes));
        builder.AddAttribute(31, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n            ");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "segment bin");
        builder.AddAttribute(35, "style", "width: " + Percent(binBytes));
        builder.AddAttribute(36, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n            ");
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "segment other");
        builder.AddAttribute(40, "style", "width: " + Percent(otherBytes));
        builder.AddAttribute(41, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n        ");

        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "storage-meter-text");
        builder.AddAttribute(45, Scope);
        builder.AddContent(46, L["{0} free of {1}", ByteFormat.Format(overview.DriveFreeBytes), ByteFormat.Format(overview.DriveTotalBytes)].Value);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n        ");

        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "storage-meter-legend");
        builder.AddAttribute(50, Scope);
        builder.AddMarkupContent(51, "<span class=\"swatch vault\" " + Scope + "></span>\n            ");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, Scope);
        builder.AddContent(54, L["Database {0}", ByteFormat.Format(overview.TotalBytes)].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The bin button appears only when a bin size loaded and reports itself as not empty.
        if (_bin is { IsEmpty: false } bin) {
            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "type", "button");
            builder.AddAttribute(57, "class", "storage-meter-bin");
            builder.AddAttribute(58, "title", L["Open the recycle bin"].Value);
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRecycleBin));
            builder.AddAttribute(60, Scope);
            builder.AddMarkupContent(61, "<span class=\"swatch bin\" " + Scope + "></span>\n            ");
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, Scope);
            builder.AddContent(64, L["Recycle bin {0} · {1}", ByteFormat.Format(bin.Bytes), LocalizerPlural.Plural(L, bin.MeasurementCount, "{0} measurement", "{0} measurements")].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Unsubscribes from the recycle-bin event and stops the refresh loop.
    /// </summary>
    public void Dispose() {
        RecycleBin.Changed -= OnBinChanged;
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}
