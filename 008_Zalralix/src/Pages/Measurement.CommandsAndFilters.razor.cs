using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Vault.Formulas;
using Zalralix;
using Zalralix.Components.DataTable;
using Zalralix.Helpers;
using Zalralix.Services;
using CorUI;
using CorUI.Controls;
using CorUI.Services.Dialog;
using CorUI.Services.Window;
using CorUI.Services.ViewStorage;
using Markdig;
using Microsoft.AspNetCore.Components;
using System.Linq;
using Zalralix.Components.Ai;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Localization;

namespace Zalralix.Pages;

public partial class Measurement : ZalralixWindow, IDisposable
{
    [Inject] public ZalralixBridgeService ZalralixBridgeService { get; set; }

    [Inject] public IViewStorage ViewStorage { get; set; }

    [Inject] public IZalralixEventReceiverService EventReceiverService { get; set; }

    [Inject] public IElementsHubService ElementsHubService { get; set; }

    [Inject] public ILicenceManagerService LicenceService { get; set; }

    [Inject] public IUiPreferencesService UiPreferences { get; set; }

    [Parameter] public string BundleId { get; set; }
    public bool Loading { get; set; } = false;
    public string SelectedTabInDetailsPane { get; set; }

    // Shared session key so this window's assistant and the detached one operate
    // on the same conversation.
    private string AiSessionKey => BundleId ?? "assistant";

    // The detached assistant calls this, which collapses the sidebar.
    private void CollapseAiSidebar()
    {
        AiSidebarCollapsed = true;
    }

    private Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement SelectedMeasurement { get; set; }

    /// <summary>Opens the Porter editor in this window.</summary>
    private async Task OpenPorterEditor() => await Go(new Zalralix.Services.Intents.Navigation.Navigate("porter-editor"));

    private bool IsTableShown => _section == ToolSection.Table;

    private Task ShowSection(ToolSection section)
    {
        // Image Lab and Schema open through their own entry points. Every other section is routed
        // as a "section" navigation intent carrying the enum name, and that intent is expected to
        // come back through ShowSectionCore.
        return section switch
        {
            ToolSection.ImageLab => OpenImageLab(),
            ToolSection.Schema => OpenSchemaEditor(),
            _ => Go(new Zalralix.Services.Intents.Navigation.Navigate("section", section.ToString())),
        };
    }

    private Task ShowSectionCore(ToolSection section)
    {
        _section = section;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task SelectDetailsTab(string tab)
    {
        return Go(new Zalralix.Services.Intents.Navigation.Navigate("details-tab", tab));
    }

    private Task ShowTable() => ShowSection(ToolSection.Table);

    /// <summary>
    /// Makes sure the table is the focused section (with a layout pass so its
    /// panels are mounted) before a component on it is used.
    /// </summary>
    private async Task EnsureTableShown()
    {
        if (IsTableShown)
        {
            return;
        }

        // Sets the section directly instead of going through ShowSection, because that route
        // dispatches a navigation intent and gives no guarantee that the switch has happened when
        // the await returns.
        await ShowSectionCore(ToolSection.Table);
        // Yields once after switching to the table so the render runs and the table's panels and
        // their component references exist before the caller uses them. Without this, _searchMenu
        // or _columnsMenu may still belong to the unmounted section.
        await Task.Yield();
    }

    private double Progress { get; set; } = 0;

    private RenderFragment AiChatIcon =>
        ShowAiChatButton ? builder =>
        {
            builder.OpenComponent<AiGlyph>(0);
            builder.AddComponentParameter(1, "Size", 22);
            builder.AddComponentParameter(2, "Filled", false);
            builder.CloseComponent();
            builder.AddContent(3, " ");
        } : null;

    private RenderFragment AiSidebar =>
        ShowAiChatButton ? builder =>
        {
            builder.OpenComponent<AiChat>(0);
            builder.AddComponentParameter(1, "SessionKey", AiSessionKey);
            builder.AddComponentParameter(2, "OnDetached", EventCallback.Factory.Create(this, CollapseAiSidebar));
            builder.CloseComponent();
            builder.AddContent(3, " ");
        } : null;

    private int TotalMeasurements { get; set; } = 0;
    private int TotalPages => Paging.TotalPages(TotalMeasurements, DataTableService.Limit);
    /// <summary>
    /// A zero limit is treated as a single page rather than dividing by zero. With Skip 40 and
    /// Limit 20, the current page is 40/20 + 1 = 3.
    /// </summary>
    private int CurrentPage => DataTableService.Limit == 0 ? 1 : (DataTableService.Skip / DataTableService.Limit) + 1;
    private bool CanGoBackwards => CurrentPage > 1;
    /// <summary>
    /// When TotalMeasurements is 0, TotalPages is whatever Paging.TotalPages gives for an empty
    /// set, so forward paging depends on that helper.
    /// </summary>
    private bool CanGoForwards => CurrentPage < TotalPages;
    private bool IsManagedBundle => DataTableService.Bundle?.ManagedBy != null;

    /// <summary>Expert mode — the controls a power user relies on.</summary>
    private bool ExpertMode => UiPreferences.ExpertMode;

    private Task SetExpertMode(bool expert) => UiPreferences.SetExpertMode(expert);

    /// <summary>
    /// Re-renders when another window changes shared preferences, so the table's
    /// density (driven from <see cref="ExpertMode"/>) follows a switch made elsewhere.
    /// </summary>
    private void OnUiPreferencesChanged()
    {
        // Fired from another window, so the render is marshalled through InvokeAsync instead of
        // calling StateHasChanged directly.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>Deselects the selected measurements.</summary>
    private void ClearSelection() => DataTableService.ClearSelectedMeasurements();

    /// <summary>Button label for the columns menu — names the hidden-column count, so the
    /// access point stays discoverable after a transparent-mode edit is committed and the
    /// strip beside the table disappears.</summary>
    private string ColumnsButtonLabel
    {
        get
        {
            // Before the table is mounted the count reads as 0, so the label falls back to "Choose
            // columns".
            var hidden = _dataTableRef?.HiddenColumnCount ?? 0;
            return hidden > 0 ? L["+{0} more columns", hidden] : L["Choose columns"];
        }
    }

    /// <summary>Builds the window's keyboard shortcuts.</summary>
    private void BuildHotKeys()
    {
        // AllowInInputs lets these shortcuts fire even while a text field such as the search box
        // has focus.
        _hotKeys =
        [
            new HotKeyBinding { Key = "k", Ctrl = true, AllowInInputs = true, Action = TogglePalette },
            new HotKeyBinding { Key = "f", Ctrl = true, AllowInInputs = true, Action = OpenSearchMenu },
            new HotKeyBinding { Key = "e", Ctrl = true, AllowInInputs = true, Action = OpenExport },
            new HotKeyBinding { Key = "m", Ctrl = true, AllowInInputs = true, Action = TriggerDefaultHubMeasurement },
        ];
    }

    /// <summary>
    /// With no palette mounted yet, the shortcut does nothing instead of throwing.
    /// </summary>
    private Task TogglePalette() => _commandPalette?.Toggle() ?? Task.CompletedTask;

    /// <summary>
    /// Opens the search &amp; filter dropdown, or focuses its search field when it is
    /// already open.
    /// </summary>
    private async Task OpenSearchMenu()
    {
        // A search menu that is not mounted means nothing is rendered to open, so the shortcut is
        // a no-op.
        if (_searchMenu is null)
        {
            return;
        }

        await EnsureTableShown();

        // A second Ctrl+F on an already open menu moves focus into its field instead of reopening
        // it.
        if (_searchMenu.IsOpen)
        {
            await FocusSearchInput();
            return;
        }

        await _searchMenu.Open();
    }

    /// <summary>
    /// Focuses the search field once, after the open menu has rendered it.
    /// </summary>
    private async Task FocusSearchInput()
    {
        // FocusAsync can throw when the element reference is not attached. The failure is
        // swallowed because focusing is only a convenience.
        try
        {
            await _searchInputRef.FocusAsync();
        }
        catch
        {
            // Not mounted yet, or already torn down.
        }
    }

    /// <summary>
    /// Opens the columns dropdown from the keyboard and the palette, not only from
    /// the columns button.
    /// </summary>
    private async Task OpenColumnsMenu()
    {
        await EnsureTableShown();

        if (_columnsMenu is not null)
        {
            await _columnsMenu.Open();
        }
    }

    /// <summary>Triggers the first hub device, for the keyboard and the palette.</summary>
    private Task TriggerDefaultHubMeasurement()
    {
        // The first hub device is the default. With no devices the shortcut does nothing.
        return HubDevices.Count == 0
            ? Task.CompletedTask
            : TriggerHubMeasurementCoreAsync(HubDevices[0]);
    }

    /// <summary>
    /// Previous/next page from an arrow key while the table has keyboard focus.
    /// </summary>
    private Task OnTablePageRequested(int direction)
    {
        // Any negative direction means previous. Zero and positive values both mean next.
        return direction < 0 ? Previous() : Next();
    }

    /// <summary>
    /// Restores keyboard focus to the table — after a menu closes and after a page
    /// change rebuilds its rows.
    /// </summary>
    private Task FocusTable()
    {
        return _dataTableRef?.FocusAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Everything the command palette offers, grouped: the same toolbar actions and
    /// tool sections as the start menu, plus anything reachable only from here or
    /// there. Built on every render, so that a disabled action (compare, image lab)
    /// re-evaluates as the selection changes.
    /// </summary>
    private IReadOnlyList<CommandPaletteGroup> PaletteGroups
    {
        get
        {
            var actions = new List<CommandPaletteItem>();

            // The trigger entry exists only while the hub service is available and has at least
            // one device, matching the Ctrl+M shortcut's own guard.
            if (ElementsHubService?.IsAvailable == true && HubDevices.Count > 0)
            {
                actions.Add(new CommandPaletteItem
                {
                    Label = L["Trigger Measurement"],
                    Icon = "zap",
                    Hint = L["Ctrl+M"],
                    Disabled = _isTriggeringHubMeasurement,
                    Action = TriggerDefaultHubMeasurement,
                });
            }

            actions.Add(new CommandPaletteItem { Label = L["Import Measurements"], Icon = "file-plus-corner", Action = AddFiles });
            actions.Add(new CommandPaletteItem { Label = L["Import from database"], Icon = "database", Disabled = IsManagedBundle, Action = OpenDatabaseImport });
            actions.Add(new CommandPaletteItem { Label = L["Export"], Icon = "file-down", Hint = L["Ctrl+E"], Action = OpenExport });
            actions.Add(new CommandPaletteItem
            {
                Label = L["Compare selected measurements"],
                Icon = "chart-spline",
                Disabled = !CanCompare,
                Tooltip = CanCompare ? null : L["Select at least two measurements to compare"].Value,
                Action = OpenCompare,
            });
            // The assign entry is left out entirely when the bundle has no categories, rather than
            // shown disabled.
            if (DataTableService.Categories.Count > 0)
            {
                actions.Add(new CommandPaletteItem
                {
                    Label = L["Assign to selection..."],
                    Icon = "list-checks",
                    Disabled = DataTableService.SelectedMeasurements.Count == 0 || IsManagedBundle,
                    Action = OpenAssignSelection,
                });
            }
            actions.Add(new CommandPaletteItem
            {
                Label = L["Clear selection"],
                Icon = "x",
                Disabled = DataTableService.SelectedMeasurements.Count == 0,
                Action = () =>
                {
                    ClearSelection();
                    return Task.CompletedTask;
                },
            });
            actions.Add(new CommandPaletteItem
            {
                Label = L["Open details in a separate window"],
                Icon = "picture-in-picture-2",
                Disabled = SelectedMeasurement is null,
                Tooltip = SelectedMeasurement is not null ? null : L["Click on a measurement in the table to view the details."].Value,
                Action = () => OpenDetailsWindow(SelectedMeasurement),
            });
            actions.Add(new CommandPaletteItem { Label = L["Transpose table"], Icon = "rotate-cw-square", Action = ToggleTranspose });
            actions.Add(new CommandPaletteItem { Label = L["Screenshot"], Icon = "camera", Action = TakeScreenshot });

            var view = new List<CommandPaletteItem>
            {
                new()
                {
                    // The label names the mode the click switches to, not the current mode.
                    Label = ExpertMode ? L["Switch to Basic mode"] : L["Switch to Expert mode"],
                    Icon = "sliders-horizontal",
                    Action = () => SetExpertMode(!ExpertMode),
                },
                new() { Label = L["Search and filter"], Icon = "search", Hint = L["Ctrl+F"], Action = OpenSearchMenu },
                new() { Label = L["Choose columns"], Icon = "columns-3", Action = OpenColumnsMenu },
            };

            var toolbox = new List<CommandPaletteItem>
            {
                new() { Label = L["Table"], Icon = "table", Action = ShowTable },
                new() { Label = L["Comparisons"], Icon = "diff", Action = () => ShowSection(ToolSection.Comparisons) },
                new() { Label = L["Formula Columns"], Icon = "sigma", Action = () => ShowSection(ToolSection.Formulas) },
                new() { Label = L["Edit schema"], Icon = "table-properties", Action = OpenSchemaEditor },
                new() { Label = L["AI Models"], Icon = "cpu", Action = () => ShowSection(ToolSection.Models) },
                new()
                {
                    Label = L["Image Lab"],
                    Icon = "microscope",
                    Disabled = !CanOpenImageLab,
                    Tooltip = CanOpenImageLab ? null : L["Select a measurement to analyse its images"].Value,
                    Action = OpenImageLab,
                },
                new()
                {
                    Label = L["Table defaults..."],
                    Icon = "list-checks",
                    Disabled = IsManagedBundle,
                    Action = () => OpenBundleDefaults(),
                },
                new() { Label = L["Browse categories..."], Icon = "layout-list", Action = () => ShowSection(ToolSection.CategoryBrowser) },
                new() { Label = L["Manage categories..."], Icon = "tag", Action = () => ShowSection(ToolSection.CategoryManager) },
            };

            if (LicenceService?.IsAvailable == true)
            {
                toolbox.Add(new() { Label = L["Licence Manager"], Icon = "key-round", Action = () => ShowSection(ToolSection.Licences) });
            }

            toolbox.Add(new()
            {
                Label = L["Porter editor"],
                Icon = "plug",
                Action = OpenPorterEditor,
            });

            // Settings is offered here only when the start menu button is shown.
            if (ShowStartMenuButton)
            {
                toolbox.Add(new()
                {
                    Label = L["Settings"],
                    Icon = "settings",
                    Action = OpenSettings,
                });
            }

            return
            [
                new() { Label = L["Actions"], Items = actions },
                new() { Label = L["View"], Items = view },
                new() { Label = L["Toolbox"], Items = toolbox },
            ];
        }
    }

    /// <summary>
    /// Keeps the table in step with another window: gaining measurements as they
    /// are added, and closing the window if its bundle has been deleted.
    /// </summary>
    private void OnBundleMeasurementsChanged(object sender, string bundleId)
    {
        // Changes to other bundles are ignored. The comparison is an ordinal string match against
        // this window's BundleId.
        if (bundleId != BundleId)
        {
            return;
        }

        // Marshalled onto the renderer's context because the event can arrive from another
        // window's thread. The task is discarded, so exceptions in this body are not observed
        // here.
        _ = InvokeAsync(async () =>
        {
            // If the bundle no longer exists, the window closes itself instead of showing a table
            // for a deleted bundle.
            if (await MeasurementService.GetMeasurementBundle(bundleId) is null)
            {
                await WindowContext.CloseAsync();
                return;
            }

            TotalMeasurements = await DataTableService.GetCount();

            // External imports land in the bundle's own database without the table
            // being told; without this the count updates but the rows don't.
            if (_dataTableRef is not null)
            {
                await _dataTableRef.RefreshAfterExternalImport();
            }

            StateHasChanged();
        });
    }

    /// <summary>How many filters are currently applied — categories, per-column conditions and the search text.</summary>
    private int ActiveFilterCount => DataTableService.CategoryFilters.Count
                                     + DataTableService.Configuration.ColumnFilters.Count
                                     + (!string.IsNullOrEmpty(_searchText) ? 1 : 0);

    private async Task OnSearchInput(ChangeEventArgs args)
    {
        _searchText = args.Value?.ToString() ?? "";
        // Each keystroke cancels and replaces the previous wait, so only input followed by 300 ms
        // of quiet reaches SetSearchText. The old source is disposed after it is cancelled,
        // because cancelling does not release it.
        _searchDebounce?.Cancel();
        _searchDebounce?.Dispose();
        _searchDebounce = new CancellationTokenSource();
        var token = _searchDebounce.Token;
        try
        {
            // A cancelled delay means newer input has arrived. The superseded call returns without
            // applying its now-stale text.
            await Task.Delay(300, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Uses the field rather than a captured copy. It holds the latest text, which is also what
        // this call set, since any later input would have cancelled this one.
        DataTableService.SetSearchText(_searchText);
    }

    private void ClearSearch()
    {
        _searchText = "";
        // Cancels any pending debounce so a delayed call cannot reapply the old text after the
        // search has been cleared.
        _searchDebounce?.Cancel();
        DataTableService.SetSearchText(null);
    }

    private async Task ClearAllFilters()
    {
        _searchText = "";
        _searchDebounce?.Cancel();
        DataTableService.SetSearchText(null);

        DataTableService.ClearCategoryFilters();
        await DataTableService.ClearAllColumnFilters();
    }

    private IEnumerable<CategoryDefinition> FilterableCategories => DataTableService.Categories
        .Where(category => DataTableService.CategoryInstances.Any(instance => instance.CategoryId == category.Identifier));

    private List<CategoryInstance> FilterableInstances(CategoryDefinition category) => DataTableService.CategoryInstances
        .Where(instance => instance.CategoryId == category.Identifier && !instance.IsArchived)
        .ToList();

    private CategoryInstance GetFilterInstance(CategoryDefinition category)
    {
        // A filter whose instance id no longer resolves yields whatever GetCategoryInstance
        // returns for an unknown id.
        return DataTableService.CategoryFilters.TryGetValue(category.Identifier, out var instanceId)
            ? DataTableService.GetCategoryInstance(instanceId)
            : null;
    }

    private string CategoryDisplayName(CategoryDefinition category)
    {
        return category.IsSystem ? L[CategoryManager.SystemNameKey(category.Identifier)] : category.Name;
    }

    private void OnReferencesChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>Re-renders the columns button once a transparent-mode edit changes how many
    /// columns are hidden, so its count tracks committed and discarded changes alike.</summary>
    private void OnHiddenColumnsChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>Refetches the filtered count whenever the filter model changes, so the
    /// row-count chip reflects current filters rather than only updating via paging paths.</summary>
    private void OnFiltersChanged()
    {
        // Unlike the bundle-change handler, this catches count failures and logs them. It still
        // re-renders afterwards so the UI does not stay in a half-updated state.
        _ = InvokeAsync(async () =>
        {
            try
            {
                TotalMeasurements = await DataTableService.GetCount();
            }
            catch (Exception e)
            {
                RLog.Error(e, "Counting the filtered measurements of {BundleId} failed", BundleId);
            }

            StateHasChanged();
        });
    }

    private async Task OpenAssignSelection()
    {
        if (DataTableService.Bundle is null || DataTableService.SelectedMeasurements.Count == 0)
        {
            return;
        }

        // Copies the selection before the dialog opens so later selection changes do not alter the
        // set being assigned.
        var measurementIds = DataTableService.SelectedMeasurements.ToList();
        await CorDialog.Open<Zalralix.Components.Categories.AssignCategoriesDialog>(dialog =>
        {
            dialog.Bundle = DataTableService.Bundle;
            dialog.MeasurementIds = measurementIds;
        });
    }

    /// <summary>
    /// Opens the bundle card's table defaults — catalogue categories, applied to
    /// any measurement that comes without one of its own. Optional pre-selected
    /// values are the catalogue matches of a shared import's categories.
    /// </summary>
    private async Task OpenBundleDefaults(Dictionary<string, string> preselected = null)
    {
        if (DataTableService.Bundle is null)
        {
            return;
        }

        await CorDialog.Open<Zalralix.Components.Categories.AssignCategoriesDialog>(dialog =>
        {
            dialog.Bundle = DataTableService.Bundle;
            // A null MeasurementIds marks the dialog as editing bundle defaults rather than
            // per-measurement categories.
            dialog.MeasurementIds = null; // bundle defaults
            dialog.Preselected = preselected;
        });
    }

    /// <summary>
    /// When a file import carried categories of its own, shows the bundle defaults
    /// dialog once — seeded from the catalogue entries those categories matched,
    /// falling back to the blank catalogue editor where there were none.
    /// Managed bundles have no card to put the defaults on.
    /// </summary>
    private async Task MaybeOfferBundleDefaults()
    {
        // Managed bundles and windows without a bundle get no defaults offer, and the summary is
        // left untaken.
        if (BundleId is null || IsManagedBundle)
        {
            return;
        }

        // "Take" suggests the summary is consumed, so the offer appears once per import. A null
        // result means the import carried no categories.
        var summary = MeasurementService.TakeImportCategorySummary(BundleId);
        if (summary is null)
        {
            return;
        }

        // Categories that matched exactly one catalogue entry are preselected for confirmation.
        var preselected = summary
            .Where(pair => pair.Value.Count == 1 && pair.Value[0].Identifier is not null)
            .ToDictionary(pair => pair.Key, pair => pair.Value[0].Identifier);

        // An empty preselection is passed as null so the dialog opens as the plain catalogue
        // editor.
        await OpenBundleDefaults(preselected.Count > 0 ? preselected : null);
    }

    /// <summary>Navigates to the start menu.</summary>
    private Task ShowStartWindow() => Go(new Zalralix.Services.Intents.Navigation.Navigate("home"));

    /// <summary>Swaps this window's content to the start menu.</summary>
    private async Task ShowStartWindowCore()
    {
        // Opens the start window before disposing the table and closing this one, so the app is
        // never left without a window.
        await CorWindow.Open<Home>();

        _dataTableRef?.Dispose();
        await WindowContext.CloseAsync();
    }

    private Task AddFiles() =>
        AddFiles(Array.Empty<string>());

    /// <summary>Opens the settings window.</summary>
    private Task OpenSettings() => Go(new Zalralix.Services.Intents.Navigation.Navigate("settings"));

    /// <summary>
    /// Opens the import dialog for measurements already sitting in the active database,
    /// into this bundle. Disabled on managed bundles, matching the import button.
    /// </summary>
    private async Task OpenDatabaseImport()
    {
        // Repeats the disabled state of the palette entry, because this also runs from other entry
        // points.
        if (BundleId is null || IsManagedBundle)
        {
            return;
        }

        await CorDialog.Open<Zalralix.Components.Database.ImportMeasurementsDialog>(dialog =>
        {
            dialog.TargetBundleId = BundleId;
            dialog.OnImported = EventCallback.Factory.Create<int>(this, OnMeasurementsImported);
        });
    }
}
