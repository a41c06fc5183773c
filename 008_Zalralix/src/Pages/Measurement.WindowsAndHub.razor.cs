/*
 * Connects the measurement window to the AI assistant, to its tool sections and side windows, to
 * table paging and to measurements that arrive from a connected hub device. Most user actions post
 * a Navigate intent through Go, and matching Core methods open the export dialog, details or
 * Compare window, schema editor or Image Lab. Hub events are handled only after
 * SubscribeToHubEvents has claimed HubReceiver for this page. Incoming hub measurements are then
 * appended one at a time under a semaphore, and the count and table are refreshed. Dispose removes
 * every subscription, registration and claim made here.
 */
using CorUI;
using CorUI.Controls;
using CorUI.Services.ViewStorage;
using CorUI.Services.Alert;
using CorUI.Services.Window;
using CorUI.Services;
using Microsoft.AspNetCore.Components.Web;
using InfiniLore.Lucide;
using Zalralix.Components;
using Zalralix.Services;
using Zalralix.Services.Ai.Chat;
using Zalralix.Services.Ai.Tools;
using Zalralix.Services.Open;
using Zalralix.Services.Provenance;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Jalsavo.SeltaVex.Logger;
using Zalralix.Services.Intents;
using Zalralix.Services.Intents.Navigation;
using Zalralix.Components.Export;
using System.ComponentModel;
using System.Text.Json;
using Jalsavo.DataVault.Entities;
using Zalralix.Services.Ai.Windows;
using Zalralix.Components.ElementsHub;
using JsonException = System.Text.Json.JsonException;
using Zalralix.Pages;
using static Zalralix.Pages.SchemaEditor;

namespace Zalralix.Pages;

/// <summary>
/// The "measurement page": one measurement bundle shown as a paged table next to a detail
/// pane, plus side tools (Schema, Image Lab) and export / compare / transpose actions.
/// </summary>
public partial class Measurement : ZalralixWindow, IDisposable
{
    #region Fields

    // AI tools -----------------------------------------------------------------------------

    /// <summary>
    /// The window as the AI assistant sees it: the open bundle, the table's view state
    /// (paging, filters, selection, search) and the selected measurements.
    /// </summary>
    [AiWindowAttribute("measurement table"), Description("shows one measurement bundle as a paged table with a details panel and tools such as comparisons, formulas and the Image Lab")]
    public sealed partial class AiWindowTools : AiWindow
    {
        /// <summary>
        /// Every state read and action of the AI window goes through the owning page.
        /// </summary>
        private readonly Measurement page;

        /// <summary>
        /// Caps both the ids listed in DescribeState and the rows fetched by the tool: with 150
        /// selected, 60 are reported while total still says 150.
        /// </summary>
        private const int MaxSelectedMeasurements = 60;

        private const string TableFormat = "Result: { bundleId, total, skip, columns (headers as 'Name [unit]'), rows }. Each row is { id, index (1-based position in the bundle), name, values }, where values[i] belongs to columns[i] and null means no value.";

        public AiWindowTools(Measurement page) => this.page = page;

        public override string Title => page.Name;
        public override string SessionKey => page.AiSessionKey;

        /// <summary>
        /// AI actions run through the component's InvokeAsync, so they execute on the page's
        /// dispatcher like UI events.
        /// </summary>
        protected override Task Dispatch(Func<Task> action) => page.InvokeAsync(action);

        public override string DescribeState()
        {
            var table = page.DataTableService;
            var text = new System.Text.StringBuilder();
            text.AppendLine($"Bundle id: {page.BundleId}");
            text.AppendLine($"Bundle name: {page.Name}");
            // Math.Max keeps an empty bundle reported as page X of 1 rather than of 0.
            text.AppendLine($"Total measurements: {page.TotalMeasurements}; visible page {page.CurrentPage} of {Math.Max(1, page.TotalPages)} ({table.Limit} per page)");
            text.AppendLine($"Current section: {page._section}");
            var navigation = page._navigation;
            if (navigation != null)
                text.AppendLine($"Navigation scope: {navigation.Scope} (targets: {string.Join(", ", navigation.Targets.Select(static target => target.Name))}; use navigate)");

            // Snapshotting the selection keeps the count and the listed ids consistent with each
            // other.
            var selected = table.SelectedMeasurements.ToList();
            text.AppendLine(selected.Count == 0
                ? "Selected measurements: none"
                : $"Selected measurements ({selected.Count}): {string.Join(", ", selected.Take(MaxSelectedMeasurements))}");

            // The details pane shows a single measurement, which need not be one of the table's
            // selected rows.
            var shown = page.SelectedMeasurement?.Identifier;
            if (shown != null)
            {
                text.AppendLine($"Measurement shown in the details panel: {shown}");
                // A null tab is reported as "Data".
                text.AppendLine($"Details tab: {page.SelectedTabInDetailsPane ?? "Data"}");
            }
            if (!string.IsNullOrWhiteSpace(page._searchText))
                text.AppendLine($"Search text: \"{page._searchText}\"");
            if (table.CategoryFilters.Count > 0 || table.HasAnyColumnFilter)
                text.AppendLine("Filters are active.");
            // TrimEnd drops the newline left by the last AppendLine.
            return text.ToString().TrimEnd();
        }

      [AiTool("get_selected_measurements", "Read the selected measurements", AiToolAccess.Read), Description("Reads the measurements the user has selected in the table (at most 60; total is the full selection count). Use it first whenever the user says 'these', 'the selected ones' or similar. Returns no rows when nothing is selected. Result: { bundleId, total, skip, columns (headers as 'Name [unit]'), rows }. Each row is { id, index (1-based position in the bundle), name, values }, where values[i] belongs to columns[i] and null means no value.")]
        private async Task<MeasurementTable> GetSelectedMeasurements()
        {
            var table = page.DataTableService;
            var bundle = table.Bundle;
            // With no loaded bundle the tool returns an empty table under the page's BundleId, or
            // an empty string when that is null.
            if (bundle?.Identifier == null)
                return new MeasurementTable(page.BundleId ?? string.Empty, 0, 0, Array.Empty<string>(), Array.Empty<MeasurementRow>());

            // One metric pool builds both the headers and each row, which keeps values[i] aligned
            // with columns[i].
            var pool = MeasurementSnapshots.MetricPool(bundle);
            var rows = new List<MeasurementRow>();
            // The ids are copied into a list before the loop, so selection changes made during the
            // awaited loads do not disturb the enumeration.
            foreach (var id in table.SelectedMeasurements.Take(MaxSelectedMeasurements).ToList())
            {
                var measurement = await page.MeasurementService.GetCompactMeasurement(bundle.Identifier, id);
                // Measurements that can no longer be loaded are skipped, so rows may be fewer than
                // the capped selection while total still counts all of it.
                if (measurement == null) continue;
                // When the id is missing from the map, index stays at its default of 0.
                table.IdIndexMap.TryGetValue(id, out var index);
                rows.Add(MeasurementSnapshots.ToRow(measurement, pool, index));
            }
            // The result always starts at skip 0, because only the first selected ids are read.
            return new MeasurementTable(bundle.Identifier, table.SelectedMeasurements.Count, 0, MeasurementSnapshots.ColumnHeaders(pool), rows);
        }
    }

    #endregion
    #region Injections

    [Inject] private IAiWindowRegistry AiWindows { get; set; } = null!;

        /// <summary>
        /// Handed to the Compare window together with the IDataTableService type.
        /// </summary>
        [Inject] private IServiceProvider ScopedServices { get; set; } = null!;

    [Inject]
    private IDataTableService DataTableService { get; set; } = null!;

    [Inject]
    private IAlertService AlertService { get; set; } = null!;

    [Inject]
    private IWindowContext WindowContext { get; set; } = null!;

    #endregion

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;

    public override string Title { get; set; } = DefaultTitle;

    public override int Width { get; set; } = 1350;

    public override int Height { get; set; } = 1000;

    /// <summary>
    /// Whether the title bar shows the Start-menu button.
    /// </summary>
    public bool ShowStartMenuButton { get; set; } = true;

    public bool ShowAiChatButton { get; set; } = true;

    // The AI sidebar starts collapsed.
    private bool AiSidebarCollapsed { get; set; } = true;

    /// <summary>
    /// Keyboard shortcuts registered on the page.
    /// </summary>
    private List<HotKeyBinding> _hotKeys = new();

    private bool _developmentCollapsed = true;

    /// <summary>
    /// Reported to the AI only when it contains non-whitespace text.
    /// </summary>
    private string _searchText = "";

    private List<MeasurementBundle> RecentlyUsedMeasurementBundles { get; set; } = new();

    /// <summary>
    /// Used as the AI window title and as the name passed when hub measurements are appended.
    /// </summary>
    private string Name { get; set; } = "Zalralix";

    /// <summary>
    /// Tears the page down: the drop-target ownership, the AI and navigation registrations,
    /// the pending search, and the bundle, selection and hub event subscriptions.
    /// </summary>
    public void Dispose()
    {
        // Clearing the handler stops dropped files from reaching a disposed page.
        DropRouter.FilesDropped = null;
        _aiWindowRegistration?.Dispose();
        _navigationRegistration?.Dispose();
        // The services outlive the page, so each handler is detached to keep them from calling
        // into it after disposal.
        DataTableService.SelectedMeasurements.CollectionChanged -= OnSelectedMeasurementsChanged;
        DataTableService.OnFiltersChanged -= OnFiltersChanged;
        DataTableService.OnReferencesChanged -= OnReferencesChanged;
        DataTableService.OnHiddenColumnsChanged -= OnHiddenColumnsChanged;
        MeasurementService.BundleMeasurementsChanged -= OnBundleMeasurementsChanged;
        UiPreferences.Changed -= OnUiPreferencesChanged;
        // A pending debounced search is cancelled before its token source is disposed.
        _searchDebounce?.Cancel();
        _searchDebounce?.Dispose();
        // The hub handlers are detached only if SubscribeToHubEvents actually attached them.
        if (_hubEventsSubscribed && ElementsHubService != null)
        {
            ElementsHubService.MeasurementReceived -= OnHubMeasurementReceived;
            ElementsHubService.ConnectedDevicesChanged -= OnHubDevicesChanged;
        }
        HubReceiver.Release(this);
        _hubImportLock.Dispose();
    }

    [Inject]
    private IMeasurementService MeasurementService { get; set; } = null!;

    /// <summary>
    /// An import that copied nothing skips the refresh. Otherwise the total is requeried from the
    /// table service rather than incremented by copied.
    /// </summary>
    private async Task OnMeasurementsImported(int copied)
    {
        if (copied == 0)
            return;

        TotalMeasurements = await DataTableService.GetCount();

        if (_dataTableRef is not null)
            await _dataTableRef.RefreshAfterExternalImport();

        StateHasChanged();
    }

    [Inject]
    private WindowDropRouter DropRouter { get; set; } = null!;

    /// <summary>
    /// Drops are marshalled onto the component's dispatcher before the files are added.
    /// </summary>
    private Task OnFilesDropped(IReadOnlyList<string> paths) => InvokeAsync(() => AddFiles(paths));

    /// <summary>Open the export of the current bundle.</summary>
    private Task OpenExport() => Go(new Navigate("export"));

    private async Task OpenExportCore()
    {
        if (BundleId is null) return;

        // The selection is copied once, and an empty selection is passed on as null rather than as
        // an empty list.
        var selectedIds = DataTableService.SelectedMeasurements.ToList();
        await CorDialog.Open<ExportDialog>(dialog =>
        {
            dialog.BundleId = BundleId;
            dialog.MeasurementIds = selectedIds.Count > 0 ? selectedIds : null;
        });
    }

    private async Task OpenMeasurement(MeasurementBundle measurementBundle)
    {
        // A bundle without an identifier cannot be opened and is ignored.
        if (measurementBundle.Identifier is null)
            return;

        await MeasurementService.OpenMeasurement(measurementBundle.Identifier);
    }

    private async Task Previous()
    {
        // The paging position moves first, then the table component reloads if it has been
        // rendered.
        DataTableService.Previous();
        if (_dataTableRef is not null)
            await _dataTableRef.LoadData();
    }

    private async Task Next()
    {
        DataTableService.Next();
        if (_dataTableRef is not null)
            await _dataTableRef.LoadData();
    }

    /// <summary>
    /// The page sizes offered to the user.
    /// </summary>
    private static readonly int[] PageSizeOptions = [25, 50, 100, 250, 500, 1000];

    private async Task SetPageSize(int pageSize)
    {
        // A rejected size changes nothing: no stored value and no reload.
        if (!DataTableService.SetPageSize(pageSize))
            return;

        // The service's resulting Limit is stored, not the requested value.
        if (ViewStorage != null)
            await ViewStorage.SetInt(PageSizeStorageKey, DataTableService.Limit);

        if (_dataTableRef is not null)
            await _dataTableRef.LoadData();
    }

    /// <summary>
    /// Reapplies the stored rows-per-page value (if present) by updating the table service
    /// in place; does not trigger a reload.
    /// </summary>
    private async Task RestorePageSize()
    {
        // Without view storage the current page size is kept.
        if (ViewStorage == null)
            return;

        try
        {
            var stored = await ViewStorage.GetInt(PageSizeStorageKey);
            // Stored values of zero or less are ignored.
            if (stored > 0)
                DataTableService.SetPageSize(stored);
        }
        catch (Exception)
        {
            // Treat a missing or corrupt storage value as "use built-in default".
        }
    }

    private bool CanOpenImageLab =>
        SelectedMeasurement != null ||
        DataTableService.SelectedMeasurements.Count > 0;

    /// <summary>
    /// The measurement in the details pane is preferred; otherwise the first selected id is used,
    /// which may be null.
    /// </summary>
    private Task OpenImageLab() =>
        Go(new Navigate("image-lab",
            MeasurementId: SelectedMeasurement?.Identifier ?? DataTableService.SelectedMeasurements.FirstOrDefault()));

    private Task OpenImageLabCore(string? measurementId)
    {
        // The id is stored before the section switch, so the Image Lab can pick it up when it is
        // shown.
        _imageLabMeasurementId = measurementId;
        return ShowSectionCore(ToolSection.ImageLab);
    }

    private Task OpenDetailsWindow(CompactMeasurement? measurement)
    {
        // A measurement without an identifier opens nothing.
        if (measurement?.Identifier != null)
            return Go(new Navigate("measurement-details", MeasurementId: measurement.Identifier));
        return Task.CompletedTask;
    }

    private async Task OpenDetailsWindowCore(CompactMeasurement? measurement)
    {
        await CorWindow.Open<MeasurementDetailsWindow>(p =>
        {
            p.BundleId = BundleId;
            p.Measurement = measurement;
            p.InitialTab = SelectedTabInDetailsPane;
        });
    }

    private Task OpenSchemaEditor() => Go(new Navigate("schema-editor"));

    private async Task OpenSchemaEditorCore()
    {
        // No-op without a bundle, or when the Schema section is already showing.
        if (BundleId is null || _section == ToolSection.Schema)
            return;

        var bundle = await MeasurementService.GetMeasurementBundle(BundleId);
        if (bundle is null)
            return;

        // A bundle without a schema opens the editor with no schema id and no completion, so
        // nothing is written back.
        if (string.IsNullOrEmpty(bundle.SchemaId))
        {
            _schemaEditorId = null;
            _schemaCompletion = null;
            await ShowSectionCore(ToolSection.Schema);
            return;
        }

        // RunContinuationsAsynchronously keeps ApplySavedSchemaAsync from running inline inside
        // whichever code completes the editor's result.
        var completion = new TaskCompletionSource<DeviceSchema?>(TaskCreationOptions.RunContinuationsAsynchronously);

        _schemaEditorId = bundle.SchemaId;
        _schemaCompletion = completion;

        await ShowSectionCore(ToolSection.Schema);
        // The write-back runs unawaited, so the section shows immediately; only faults are logged.
        _ = ApplySavedSchemaAsync(bundle, completion).ContinueWith(task => RLog.Error(task.Exception, "Applying the saved schema failed"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task ApplySavedSchemaAsync(MeasurementBundle bundle, TaskCompletionSource<DeviceSchema?> completion)
    {
        // Waits until the editor completes; a null result means nothing was saved and the bundle
        // is left untouched.
        var savedSchema = await completion.Task;
        if (savedSchema is null)
            return;

        // Saved metrics are keyed by MetricId. Metrics without an id are dropped, and for
        // duplicate ids the first one wins.
        var savedMetrics = savedSchema.Metrics
            .Where(metric => metric.MetricId is not null)
            .GroupBy(metric => metric.MetricId)
            .ToDictionary(group => group.Key!, group => group.First());

        // Replacement works in place by index, so order is kept and unmatched metrics stay: bundle
        // [A, B, C] with saved [B', D] becomes [A, B', C].
        for (var index = 0; index < bundle.Metrics.Count; index++)
        {
            var metricId = bundle.Metrics[index].MetricId;
            if (metricId is not null && savedMetrics.TryGetValue(metricId, out var metric))
                bundle.Metrics[index] = metric;
        }

        // The bundle is persisted before the table reloads it, so the table reads the updated
        // metrics.
        await MeasurementService.UpdateMeasurementBundle(bundle);
        await DataTableService.ReloadBundle();
    }

    /// <summary>
    /// Comparing needs at least two selected measurements.
    /// </summary>
    private bool CanCompare => DataTableService.SelectedMeasurements.Count >= 2;

    private Task OpenCompare() => Go(new Navigate("compare"));

    private async Task OpenCompareCore()
    {
        await CorWindow.Open<Compare>(p => p.BundleId = BundleId, false, ScopedServices, [typeof(IDataTableService)]);
    }

    private void OnSelectedMeasurementsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        // Coalesces bursts of collection events into one render. A selection of 500 rows added
        // item by item queues a single StateHasChanged.
        if (_selectionRenderQueued)
            return;

        _selectionRenderQueued = true;
        _ = InvokeAsync(() =>
        {
            // The flag is cleared before rendering, so changes arriving after this point queue a
            // new render.
            _selectionRenderQueued = false;
            StateHasChanged();
        });
    }

    private async Task TakeScreenshot()
    {
        // The table is brought into view before the screenshot is taken.
        await EnsureTableShown();
        EventReceiverService?.TakeScreenshot();
    }

    private async Task ToggleTranspose()
    {
        if (_dataTableRef is not null)
            await _dataTableRef.ToggleTranspose();
    }

    #region Elements hub

    /// <summary>
    /// Single-slot semaphore that serialises hub imports, so appends, count queries and refreshes
    /// do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _hubImportLock = new(1, 1);

    /// <summary>
    /// Per-device cache of the first trigger; a null is cached too, so a device without triggers is
    /// not queried again.
    /// </summary>
    private readonly Dictionary<string, ElementsHubMeasurementTrigger?> _hubTriggers = new();

    /// <summary>
    /// Per-device profile lists, cleared whenever the set of connected devices changes.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ElementsHubMeasurementProfile>> _hubProfileLists = new();

    private IReadOnlyList<ElementsHubDevice> HubDevices
    {
        get
        {
            var hub = ElementsHubService;
            // A missing or unavailable hub shows no devices.
            if (hub == null || !hub.IsAvailable)
                return Array.Empty<ElementsHubDevice>();
            return hub.ConnectedDevices;
        }
    }

    private void SubscribeToHubEvents()
    {
        var hub = ElementsHubService;
        // The flag makes subscribing idempotent, and the HubReceiver claim is taken only when
        // handlers are attached.
        if (hub == null || !hub.IsAvailable || _hubEventsSubscribed)
            return;

        _hubEventsSubscribed = true;
        HubReceiver.Claim(this);
        hub.MeasurementReceived += OnHubMeasurementReceived;
        hub.ConnectedDevicesChanged += OnHubDevicesChanged;
    }

    private void OnHubDevicesChanged(object? sender, EventArgs e)
    {
        // The whole cache is dropped, so every connected device is requeried.
        _hubProfileLists.Clear();
        _ = InvokeAsync(LoadHubProfiles);
    }

    private async Task LoadHubProfiles()
    {
        var hub = ElementsHubService;
        if (hub != null && hub.IsAvailable)
        {
            foreach (var device in hub.ConnectedDevices)
            {
                // Devices whose profiles are already cached are skipped.
                if (_hubProfileLists.ContainsKey(device.Identifier))
                    continue;

                try
                {
                    _hubProfileLists[device.Identifier] = await hub.GetMeasurementProfiles(device.Identifier);
                }
                catch (Exception)
                {
                    // A failed load caches an empty list, so the device shows no profiles and is
                    // not retried until the devices change again.
                    _hubProfileLists[device.Identifier] = Array.Empty<ElementsHubMeasurementProfile>();
                }
            }
        }
        // Renders even when the hub is unavailable.
        StateHasChanged();
    }

    private void OnHubMeasurementReceived(object? sender, ElementsHubMeasurementEventArgs args)
    {
        // Only the page holding the HubReceiver claim imports, and only while a bundle is open.
        if (!HubReceiver.IsActive(this) || BundleId == null)
            return;

        _ = InvokeAsync(() => ImportHubMeasurement(args));
    }

    private async Task ImportHubMeasurement(ElementsHubMeasurementEventArgs args)
    {
        await _hubImportLock.WaitAsync();
        try
        {
            // The append runs inside a provenance capture scope that ends as soon as it returns.
            using (ProvenanceScope.Capture())
            {
                // The import cannot be cancelled once it has started.
                await MeasurementService.AppendMeasurementTuples(Name, SingleTuple(args.Measurement), CancellationToken.None, BundleId);
            }

            TotalMeasurements = await DataTableService.GetCount();

            if (_dataTableRef is not null)
                await _dataTableRef.RefreshAfterExternalImport();

            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Failures surface as an alert, and the finally block always frees the lock for the
            // next measurement.
            await AlertService.ShowError(L["Measurement failed"], ex.Message);
        }
        finally
        {
            _hubImportLock.Release();
        }
    }

    private async Task<ElementsHubMeasurementTrigger?> GetDefaultHubTrigger(ElementsHubDevice hubDevice)
    {
        var hub = ElementsHubService;
        if (hub == null || !hub.IsAvailable)
            return null;

        // The first request per device fetches its triggers and caches the first one, or null when
        // there are none.
        if (!_hubTriggers.TryGetValue(hubDevice.Identifier, out var trigger))
        {
            trigger = (await hub.GetMeasurementTriggers(hubDevice.Identifier)).FirstOrDefault();
            _hubTriggers[hubDevice.Identifier] = trigger;
        }
        return trigger;
    }

    private IReadOnlyList<ElementsHubMeasurementProfile> LicensedHubProfiles(ElementsHubDevice hubDevice)
    {
        // A device whose profiles are not loaded yet has none to offer, and unlicensed profiles
        // are filtered out.
        if (!_hubProfileLists.TryGetValue(hubDevice.Identifier, out var profiles))
            return new List<ElementsHubMeasurementProfile>();

        return profiles.Where(profile => profile.IsLicensed).ToList();
    }

    private ElementsHubMeasurementProfile? SelectedHubProfile(ElementsHubDevice hubDevice)
    {
        var profiles = LicensedHubProfiles(hubDevice);
        var preferred = ElementsHubService?.GetPreferredMeasurementProfile(hubDevice.Identifier);
        // The preferred profile is used if it is licensed and present; otherwise the first
        // licensed profile, or null when there are none.
        return profiles.FirstOrDefault(profile => profile.Identifier == preferred) ?? profiles.FirstOrDefault();
    }

    private void SelectHubProfile(ElementsHubDevice hubDevice, ElementsHubMeasurementProfile profile)
    {
        ElementsHubService?.SetPreferredMeasurementProfile(hubDevice.Identifier, profile.Identifier);
        StateHasChanged();
    }

    private string MeasureButtonTitle(ElementsHubDevice hubDevice)
    {
        var profile = SelectedHubProfile(hubDevice);
        if (profile != null)
            return $"{L["Trigger Measurement"]}: {profile.Title}";
        return L["Trigger Measurement"];
    }

    private async Task<ElementsHubMeasurementProfile?> GetDefaultHubProfile(ElementsHubDevice hubDevice)
    {
        var hub = ElementsHubService;
        if (hub == null || !hub.IsAvailable)
            return null;

        // Loads the profiles lazily. Unlike LoadHubProfiles, a failure here propagates to the
        // caller.
        if (!_hubProfileLists.ContainsKey(hubDevice.Identifier))
            _hubProfileLists[hubDevice.Identifier] = await hub.GetMeasurementProfiles(hubDevice.Identifier);

        return SelectedHubProfile(hubDevice);
    }

    private Task OpenHubWizard() => Go(new Navigate("hub-connect"));

    private async Task OpenHubTriggerOptions(ElementsHubDevice hubDevice)
    {
        try
        {
            var trigger = await GetDefaultHubTrigger(hubDevice);
            // A device without a trigger opens no dialog, and errors from fetching it are shown as
            // an alert.
            if (trigger == null)
                return;

            _hubDialogDevice = hubDevice;
            _hubDialogTrigger = trigger;
            _hubDialogMode = HubOperationDialog.DialogMode.Trigger;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Measurement failed"], ex.Message);
        }
    }

    private void OpenHubCalibrations(ElementsHubDevice hubDevice)
    {
        _hubDialogDevice = hubDevice;
        // Calibration runs without a trigger.
        _hubDialogTrigger = null;
        _hubDialogMode = HubOperationDialog.DialogMode.Calibration;
        StateHasChanged();
    }

    private void CloseHubDialog()
    {
        // Closing clears the device and trigger but leaves the dialog mode as it was.
        _hubDialogDevice = null;
        _hubDialogTrigger = null;
        StateHasChanged();
    }

    #endregion

}
