/*
 * Registers this measurement table window with an AI window registry and a navigation surface, and
 * defines the targets through which intents drive it: sections, details tabs, Image Lab, schema
 * editor, selection, comparison, a details window, export and home. Each target pairs a history
 * mode, an action and, except home, a prerequisite check that reports a reason when it is unmet.
 * Go runs a user-started navigate intent in this surface's scope and shows an alert only when the
 * outcome is Failed. Both register methods dispose the previous registration before creating a new
 * one, so repeated calls keep a single live registration.
 */
using CorUI.Controls;
using CorUI.Services.Window;
using Microsoft.AspNetCore.Components;
using Zalralix.Components;
using Zalralix.Components.ElementsHub;
using Zalralix.Services;
using Zalralix.Services.Ai.Windows;
using Zalralix.Services.Intents;
using Zalralix.Services.Intents.Navigation;
using Jalsavo.DataVault.Entities.Business.Schemas;

namespace Zalralix.Pages;

public partial class Measurement : ZalralixWindow, IDisposable
{
    IDisposable? _aiWindowRegistration;
    NavigationSurface? _navigation;
    IDisposable? _navigationRegistration;
    ToolSection _section;
    bool _bundleMissing;
    string? _imageLabMeasurementId;
    string? _schemaEditorId;
    System.Threading.Tasks.TaskCompletionSource<DeviceSchema>? _schemaCompletion;
    Zalralix.Components.DataTable.DataTable _dataTableRef;
    ElementReference _searchInputRef;
    Menu _searchMenu;
    Menu _columnsMenu;
    CorUI.Controls.CommandPalette _commandPalette;
    const string PageSizeStorageKey = "MeasurementTablePageSize";
    CancellationTokenSource? _searchDebounce;
    bool _selectionRenderQueued;
    bool _isTriggeringHubMeasurement;
    bool _hubEventsSubscribed;
    ElementsHubDevice? _hubDialogDevice;
    ElementsHubMeasurementTrigger? _hubDialogTrigger;
    HubOperationDialog.DialogMode _hubDialogMode;

    void RegisterAiWindow()
    {
        // Disposing first means a second call replaces the earlier registration instead of adding
        // another one for the same window.
        _aiWindowRegistration?.Dispose();
        _aiWindowRegistration = AiWindows.Register(new AiWindowTools(this));
    }

    [Inject] public IIntentRunner Intents { get; set; } = null!;
    [Inject] public INavigationSurfaces NavigationSurfaces { get; set; } = null!;
    [Inject] public IWindowService WindowService { get; set; } = null!;

    /// <summary>
    /// Falls back to "app" while no navigation surface has been registered.
    /// </summary>
    string NavigationScope => _navigation?.Scope ?? "app";

    void RegisterNavigation()
    {
        _navigationRegistration?.Dispose();
        // The surface's callbacks are routed through InvokeAsync onto this component's dispatcher.
        // BringForward shows the window only when a window context exists and the window service
        // can control visibility. Otherwise it completes at once.
        _navigation = new NavigationSurface("measurement", "measurement table", AiSessionKey,
            action => InvokeAsync(action), NavigationTargets())
        {
            BringForward = () => WindowContext.IsAvailable && WindowService is IWindowVisibilityController visibility
                ? visibility.ShowWindow(WindowContext.Config.Id) : Task.CompletedTask
        };
        // The returned handle is kept so a later RegisterNavigation call can dispose this
        // registration.
        _navigationRegistration = NavigationSurfaces.Register(_navigation);
    }

    async Task Go(Navigate navigate)
    {
        // If a failed result has no Reason, its Name is shown in the alert instead.
        var result = await Intents.RunAsync(navigate, IntentStart.User(NavigationScope));
        if (result.Outcome == IntentOutcome.Failed)
            await AlertService.ShowError(L["Error"], result.Reason ?? result.Name);
    }

    /// <summary>
    /// In the section check, ImageLab and Schema parse as valid sections but are still reported
    /// unmet, because they have their own targets. Licences also needs LicenceService to be present
    /// and available. For example, "formulas" is met, "imagelab" is unmet, and "Licences" without a
    /// licence service is unmet with the host-application reason.
    /// </summary>
    IReadOnlyList<NavigationTarget> NavigationTargets() =>
    [
        new("section", "Switches the main area between the table and its tools. value: Table, Comparisons, Formulas, Models, CategoryBrowser, CategoryManager or Licences.",
            IntentHistory.Push, (intent, _) => ShowSectionCore(ParseSection(intent.Value)!.Value),
            intent => [ParseSection(intent.Value) is not { } section || section is ToolSection.ImageLab or ToolSection.Schema
                ? Prerequisite.Unmet("section", $"'{intent.Value}' is not a section. Use Table, Comparisons, Formulas, Models, CategoryBrowser, CategoryManager or Licences; image-lab and schema-editor are targets of their own.")
                : section != ToolSection.Licences || LicenceService?.IsAvailable == true
                    ? Prerequisite.Met("section")
                    : Prerequisite.Unmet("licensing", "Licences are managed by the host application here.")]),
        new("details-tab", "Switches the tab of the details panel below the table. value: English tab name, e.g. Data, Images, Area Histogram or a heightmap metric name.",
            IntentHistory.Replace, async (intent, _) =>
            {
                // The table view is shown first so that the details pane the tab belongs to is on
                // screen.
                await EnsureTableShown();
                SelectedTabInDetailsPane = intent.Value;
                StateHasChanged();
            },
            intent => [!string.IsNullOrWhiteSpace(intent.Value) ? Prerequisite.Met("tab") : Prerequisite.Unmet("tab", "Pass value: the tab name.")]),
        new("image-lab", "Shows the Image Lab (image analysis) for one measurement in place of the table. measurementId: the measurement; omitted, the one in the details panel or the first selected.",
            IntentHistory.Push, (intent, _) => OpenImageLabCore(ImageLabMeasurement(intent)),
            intent => [ImageLabMeasurement(intent) != null ? Prerequisite.Met("measurement") : Prerequisite.Unmet("measurement", "Select a measurement to analyse its images.")]),
        new("schema-editor", "Shows the schema editor of this table's schema in place of the table.",
            IntentHistory.Push, (_, _) => OpenSchemaEditorCore(),
            _ => [BundleId != null ? Prerequisite.Met("bundle") : Prerequisite.Unmet("bundle", "No table is open.")]),
        new("select", "Selects measurements in the table, replacing the current selection, and shows the first one in the details panel. value: measurement ids separated by commas.",
            IntentHistory.None, async (intent, context) =>
            {
                await EnsureTableShown();
                var ids = SplitIds(intent.Value);
                // The selection is cleared and rebuilt, so the ids replace it rather than adding
                // to it. SplitIds has already removed duplicates.
                DataTableService.ClearSelectedMeasurements();
                foreach (var id in ids)
                    DataTableService.SelectedMeasurements.Add(id);
                // The details panel is loaded only for the first id and only when a bundle is
                // open. For example, "a, b" selects two measurements and loads "a".
                if (BundleId != null && ids.Count > 0)
                    SelectedMeasurement = await MeasurementService.GetCompactMeasurement(BundleId, ids[0]);
                context.Step($"{ids.Count} selected");
                StateHasChanged();
            },
            intent => [SplitIds(intent.Value).Count > 0 ? Prerequisite.Met("measurements") : Prerequisite.Unmet("measurements", "Pass value: the measurement ids, separated by commas.")]),
        new("compare", "Opens the comparison window for the selected measurements.",
            IntentHistory.None, (_, _) => OpenCompareCore(),
            _ => [CanCompare ? Prerequisite.Met("selection") : Prerequisite.Unmet("selection", "Select at least two measurements to compare.")]),
        new("measurement-details", "Opens one measurement's details (data, images, heightmaps) in a separate window. measurementId: the measurement; omitted, the one in the details panel.",
            IntentHistory.None, async (intent, context) =>
            {
                // The id comes from the intent, or else from the measurement in the details panel.
                var id = intent.MeasurementId ?? SelectedMeasurement?.Identifier;
                // When the id matches the panel's measurement, that object is reused and no fetch
                // is made. Any other id is loaded from the open bundle.
                var measurement = SelectedMeasurement?.Identifier == id
                    ? SelectedMeasurement
                    : await MeasurementService.GetCompactMeasurement(BundleId!, id);
                // The step is recorded before a missing measurement throws, so the trace shows
                // "not found".
                context.Step($"measurement {id} {(measurement == null ? "not found" : "loaded")}");
                // A missing measurement throws instead of opening a window with nothing in it.
                await OpenDetailsWindowCore(measurement ?? throw new InvalidOperationException($"Measurement '{id}' was not found."));
            },
            intent => [BundleId != null && (intent.MeasurementId ?? SelectedMeasurement?.Identifier) != null
                ? Prerequisite.Met("measurement")
                : Prerequisite.Unmet("measurement", "Select a measurement or pass measurementId.")]),
        new("export", "Opens the export dialog for the selected measurements, or for the whole table when nothing is selected. The user completes the export in the dialog.",
            IntentHistory.None, (_, _) => OpenExportCore(),
            _ => [BundleId != null ? Prerequisite.Met("bundle") : Prerequisite.Unmet("bundle", "No table is open.")]),
        new("home", "Opens the start window and closes this table window.",
            IntentHistory.None, (_, _) => ShowStartWindowCore()),
    ];

    /// <summary>
    /// Empty parts and surrounding spaces are dropped and duplicates removed, keeping first-seen
    /// order. For example, " a,b,,a " gives ["a", "b"]. Null gives an empty list.
    /// </summary>
    static List<string> SplitIds(string? value) =>
        (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();

    /// <summary>
    /// Matching ignores case, so "table" gives Table. A value that does not parse gives null.
    /// </summary>
    static ToolSection? ParseSection(string? value) =>
        Enum.TryParse<ToolSection>(value, ignoreCase: true, out var section) ? section : null;

    // The measurement the intent names, else the one in the details panel, else the first one selected.
    string? ImageLabMeasurement(Navigate intent) =>
        BundleId == null ? null : intent.MeasurementId ?? SelectedMeasurement?.Identifier
                                  ?? DataTableService.SelectedMeasurements.FirstOrDefault();
}
