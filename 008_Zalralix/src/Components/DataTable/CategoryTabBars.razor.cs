/*
 * Shows one bar of tabs for each category in DataTableService.TabCategories, with a row count on
 * each tab, an add button at the end of each bar, and one right-click menu shared by all tabs.
 * Reload fetches the tabs for every category and swaps in the finished list. The subscribed
 * service events call Reload through InvokeAsync. Select, add, rename, remove and drop hand their
 * changes to DataTableService or CategoryService and never reload the bars themselves, so the bars
 * refresh only when one of those events is raised. Rows are dragged from elsewhere and handed over
 * through DataTableService.DraggedMeasurementIds.
 */
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Pages;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;

namespace Zalralix.Components.DataTable;

/// <summary>One bar of tabs per tab category of the data table.</summary>
public class CategoryTabBars : ComponentBase, IDisposable
{
    /// <summary>
    /// Reload replaces this list whole and never changes it in place; while it is empty nothing is
    /// rendered.
    /// </summary>
    private List<Bar> _bars = [];

    /// <summary>
    /// The category identifier and tab value under the current drag, used by TabClass to highlight
    /// the tab. It is null when no tab is a target, including over the All tab.
    /// </summary>
    private (string Category, string Value)? _dropTarget;

    // The right-click menu, and the category and tab it was opened on.
    private CorUI.Controls.Menu? _menu;
    /// <summary>
    /// Set by OpenMenu just before the menu opens. The menu's button callbacks read these fields
    /// when clicked, not when rendered.
    /// </summary>
    private CategoryDefinition? _menuCategory;
    private CategoryTab? _menuTab;

    /// <summary>
    /// The token source of the newest Reload. Each Reload cancels the one before it, and Dispose
    /// cancels the last one.
    /// </summary>
    private CancellationTokenSource? _loading = null;

    [Inject] private IAlertService AlertService { get; set; } = null!;
    [Inject] private ICategoryService CategoryService { get; set; } = null!;
    [Inject] private IMeasurementService MeasurementService { get; set; } = null!;
    [Inject] private IDataTableService DataTableService { get; set; } = null!;
    [Inject] private IStringLocalizer<Zalralix.Global> L { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no bars the menu is not rendered either, so _menu stays null and OpenMenu does
        // nothing.
        if (_bars.Count == 0)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "category-tab-bars");
        foreach (var bar in _bars)
        {
            var category = bar.Category;
            // The stored selection for this category is compared with each tab's value to mark the
            // active tab.
            var selected = DataTableService.GetTabSelection(category.Identifier);

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "category-tab-bar");
            // Keyed by category identifier, so the renderer matches each bar to its previous DOM
            // when categories are added or reordered between reloads.
            builder.SetKey(category.Identifier);

            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "bar-label");
            builder.AddAttribute(6, "title", category.Name);
            builder.OpenComponent<LucideIcon>(7);
            builder.AddComponentParameter(8, "Name", category.Icon);
            builder.AddComponentParameter(9, "Size", 13);
            builder.CloseComponent();
            builder.AddMarkupContent(10, " ");
            builder.OpenElement(11, "span");
            builder.AddContent(12, CategoryName(category));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "tabs");
            builder.AddAttribute(15, "role", "tablist");
            foreach (var tab in bar.Tabs)
            {
                var active = tab.Value == selected;

                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "class", TabClass(tab, active));
                builder.AddAttribute(18, "role", "tab");
                builder.AddAttribute(19, "aria-selected", active);
                builder.AddAttribute(20, "title", TabTitle(category, tab));
                builder.AddAttribute(21, "style", TabStyle(tab));
                builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(category, tab)));
                builder.AddAttribute(23, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Rename(tab)));
                builder.AddAttribute(24, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenMenu(e, category, tab)));
                // The browser's own menu is suppressed only for tabs with an instance, the same
                // tabs OpenMenu acts on.
                builder.AddEventPreventDefaultAttribute(25, "oncontextmenu", tab.Instance is not null);
                // Preventing the default dragover is what lets an element accept a drop; the All
                // tab skips it, so rows cannot be dropped there.
                builder.AddEventPreventDefaultAttribute(26, "ondragover", !tab.IsAll);
                builder.AddAttribute(27, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () =>
                {
                    _dropTarget = tab.IsAll ? null : (category.Identifier, tab.Value);
                }));
                builder.AddAttribute(28, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () =>
                {
                    _dropTarget = null;
                }));
                builder.AddAttribute(29, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => Drop(category, tab)));

                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "tab-name");
                builder.AddContent(32, TabName(tab));
                builder.CloseElement();
                builder.AddMarkupContent(33, " ");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "tab-count");
                builder.AddContent(36, tab.Count);
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "tab add-tab");
            builder.AddAttribute(39, "title", L["New {0}", CategoryName(category)].Value);
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Add(category)));
            builder.OpenComponent<LucideIcon>(41);
            builder.AddComponentParameter(42, "Name", "plus");
            builder.AddComponentParameter(43, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // A single standalone menu serves every tab. Its Rename and Remove buttons render only
        // when the tab it was opened on has an instance.
        builder.OpenComponent<CorUI.Controls.Menu>(44);
        builder.AddComponentParameter(45, "Standalone", true);
        builder.AddAttribute(46, "MenuContent", (RenderFragment)(menu =>
        {
            menu.OpenElement(47, "div");
            menu.AddAttribute(48, "class", "button-list");
            if (_menuTab?.Instance is not null)
            {
                menu.OpenElement(49, "button");
                menu.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Rename(_menuTab!)));
                menu.OpenComponent<LucideIcon>(51);
                menu.AddComponentParameter(52, "Name", "pencil");
                menu.CloseComponent();
                menu.AddMarkupContent(53, " ");
                menu.AddContent(54, L["Rename"].Value);
                menu.CloseElement();

                menu.OpenElement(55, "button");
                menu.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(_menuCategory!, _menuTab!)));
                menu.OpenComponent<LucideIcon>(57);
                menu.AddComponentParameter(58, "Name", "x");
                menu.CloseComponent();
                menu.AddMarkupContent(59, " ");
                menu.AddContent(60, L["Remove from this table"].Value);
                menu.CloseElement();
            }
            menu.CloseElement();
        }));
        // _menu is filled only after this component has rendered.
        builder.AddComponentReferenceCapture(61, value => _menu = (CorUI.Controls.Menu)value);
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The events are removed in Dispose in the same set, so the service events do not keep
        // this component alive.
        DataTableService.OnFiltersChanged += OnChanged;
        DataTableService.OnBundleSet += OnChanged;
        CategoryService.OnAssignmentsChanged += OnAssignmentsChanged;
        CategoryService.OnCategoriesChanged += OnChanged;
        MeasurementService.BundleMeasurementsChanged += OnBundleChanged;
        await Reload();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        DataTableService.OnFiltersChanged -= OnChanged;
        DataTableService.OnBundleSet -= OnChanged;
        CategoryService.OnAssignmentsChanged -= OnAssignmentsChanged;
        CategoryService.OnCategoriesChanged -= OnChanged;
        MeasurementService.BundleMeasurementsChanged -= OnBundleChanged;
        // Cancels a Reload still running, so it does not render after disposal.
        _loading?.Cancel();
    }

    /// <summary>
    /// InvokeAsync runs Reload on the renderer's context, since service events may be raised from
    /// other threads.
    /// </summary>
    private void OnChanged() => InvokeAsync(Reload);

    private void OnAssignmentsChanged(string bundleId)
    {
        // Only changes to the bundle the table shows trigger a reload. With table bundle "A", an
        // event for "B" is ignored; with no bundle, no id matches.
        if (bundleId == DataTableService.Bundle?.Identifier)
            OnChanged();
    }

    /// <summary>
    /// Adapts the measurement event's sender-and-id signature to the assignment handler.
    /// </summary>
    private void OnBundleChanged(object? sender, string bundleId) => OnAssignmentsChanged(bundleId);

    /// <summary>Recomputes every bar's tabs and renders them.</summary>
    public async Task Reload()
    {
        _loading?.Cancel();
        // The local copy keeps the check below tied to this call's own source, even after a newer
        // Reload has replaced _loading.
        var loading = _loading = new CancellationTokenSource();

        try
        {
            var bars = new List<Bar>();
            foreach (var category in DataTableService.TabCategories)
            {
                // Categories load one after another, and the bars appear only once all have
                // loaded.
                var tabs = await DataTableService.GetTabs(category, loading.Token);
                bars.Add(new Bar(category, tabs));
            }

            // GetTabs may finish without throwing after cancellation, so the check stops a stale
            // result from replacing newer bars.
            if (loading.IsCancellationRequested)
                return;

            _bars = bars;
            StateHasChanged();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// System categories show a localized name keyed by their identifier; user categories show
    /// their stored name.
    /// </summary>
    private string CategoryName(CategoryDefinition category) =>
        category.IsSystem ? L[CategoryManager.SystemNameKey(category.Identifier)].Value : category.Name;

    /// <summary>
    /// A tab is All, No value, or an instance tab; only the last has an Instance.
    /// </summary>
    private string TabName(CategoryTab tab) =>
        tab.IsAll ? L["All"] : tab.IsNoValue ? L["No value"] : tab.Instance!.Name;

    private string TabTitle(CategoryDefinition category, CategoryTab tab) => tab.IsAll
        ? L["Every row, whatever its {0}", CategoryName(category)]
        : tab.IsNoValue
            ? L["Rows without a {0}; drop rows here to clear theirs", CategoryName(category)]
            : L["Double-click to rename; drop rows here to give them this {0}", CategoryName(category)];

    /// <summary>
    /// Builds the CSS class from four flags. For example, an active No value tab with a count of 0
    /// gives "tab active special empty".
    /// </summary>
    private string TabClass(CategoryTab tab, bool active) =>
        (active ? "tab active" : "tab")
        + (tab.IsAll || tab.IsNoValue ? " special" : "")
        + (_dropTarget is (_, var v) && v == tab.Value && !tab.IsAll ? " drop-target" : "")
        + (tab.Count == 0 ? " empty" : "");

    /// <summary>The tab's colour as a CSS variable; null for a tab without
    /// an instance colour.</summary>
    private static string? TabStyle(CategoryTab tab) =>
        tab.Instance?.Color is { } color ? $"--tab-colour: {color}" : null;

    private async Task Select(CategoryDefinition category, CategoryTab tab)
    {
        await DataTableService.SelectTab(category.Identifier, tab.Value);
    }

    private async Task Drop(CategoryDefinition category, CategoryTab tab)
    {
        _dropTarget = null;

        // The ids are taken and cleared before any check, so an ignored drop leaves nothing behind
        // for a later one.
        var ids = DataTableService.DraggedMeasurementIds;
        // A rejected drop doesn't count either.
        DataTableService.DraggedMeasurementIds = [];

        // The All tab is a view, not an instance: there is nothing to assign.
        if (tab.IsAll || ids.Count == 0)
            return;

        try
        {
            // The No value tab also passes its value here.
            await DataTableService.AssignTab(category, tab.Value, ids);
        }
        catch (Exception ex)
        {
            // A failure shows the exception message in an alert.
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }

    private async Task Add(CategoryDefinition category)
    {
        var value = await AlertService.ShowInput(L["New {0}", CategoryName(category)], L["Name"], new AlertInputOptions
        {
            ConfirmButton = L["Add"],
            CancelButton = L["Cancel"],
        });

        // A cancelled or blank entry adds nothing. Other values are passed as typed, without
        // trimming.
        if (string.IsNullOrWhiteSpace(value))
            return;

        await DataTableService.AddTabValue(category, value);
    }

    private async Task Rename(CategoryTab tab)
    {
        // The All and No value tabs have no instance, so double-clicking them does nothing.
        if (tab.Instance is not { } instance)
            return;

        var name = await AlertService.ShowInput(L["Rename"], L["The new name applies to every measurement with this value."], new AlertInputOptions
        {
            DefaultValue = instance.Name,
            ConfirmButton = L["Rename"],
            CancelButton = L["Cancel"],
        });

        // Both sides are compared after trimming the input: entering "  Red " for an instance
        // named "Red" changes nothing.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == instance.Name)
            return;

        try
        {
            // Sets the trimmed name on the instance object itself, then saves it through
            // CategoryService.
            instance.Name = name.Trim();
            await CategoryService.UpdateInstance(instance);
        }
        catch (Exception ex)
        {
            await AlertService.ShowError(L["Error"], ex.Message);
        }
    }

    private async Task OpenMenu(MouseEventArgs e, CategoryDefinition category, CategoryTab tab)
    {
        // Tabs without an instance, and a menu not yet captured, open nothing.
        if (tab.Instance is null || _menu is null)
            return;

        _menuCategory = category;
        _menuTab = tab;
        // Opens the menu at the pointer's viewport coordinates from the click.
        await _menu.OpenAt(e.ClientX, e.ClientY);
    }

    /// <remarks>
    /// Removes the value from the rows, not the instance.
    /// </remarks>
    private async Task Remove(CategoryDefinition category, CategoryTab tab)
    {
        // PluralFormat uses tab.Count to pick the form: a count of 1 gives "1 row of this table
        // loses the value …", and 3 gives "3 rows … lose …".
        var confirmed = await AlertService.ShowConfirm(
            L["Remove from this table"],
            L.PluralFormat(tab.Count, "{0} row of this table loses the value {1}. No measurement is deleted.",
                "{0} rows of this table lose the value {1}. No measurement is deleted.", tab.Count, tab.Instance!.Name));

        if (!confirmed)
            return;

        // Runs only after confirmation. This uses the category and tab the menu was opened on.
        await DataTableService.RemoveTab(category, tab.Value);
    }

    /// <summary>One category's bar: its instances, as tabs.</summary>
    private sealed record Bar(CategoryDefinition Category, IReadOnlyList<CategoryTab> Tabs);
}
