/*
 * Lists the standard categories with their instances and each instance's measurement count, and
 * pages through the measurements assigned to a selected instance. Reload pulls categories,
 * instances, bundle names and counts from the services, then looks the selection up again by
 * identifier so it survives a refresh. LoadMeasurements then fetches the linked instances, the
 * total and one page of measurements for that selection. Service change events call Reload through
 * InvokeAsync, so the handlers are stored in fields and detached again in Dispose.
 */
using CorUI;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Categories;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Pages;

[Route("/category-browser")]
public partial class CategoryBrowser : ZalralixWindow, IDisposable
{
    [Inject] private ICategoryService CategoryService { get; set; } = null!;
    [Inject] private IMeasurementService MeasurementService { get; set; } = null!;
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    public override int Width { get; set; } = 1100;
    public override int Height { get; set; } = 780;

    const int PageSize = 100;

    List<CategoryDefinition> _categories = [];
    List<CategoryInstance> _instances = [];
    /// <summary>
    /// Keyed by instance identifier; Reload clears and refills this same dictionary rather than
    /// replacing it.
    /// </summary>
    readonly Dictionary<string, int> _counts = [];
    Dictionary<string, string> _bundleNames = [];

    CategoryInstance? _selected;
    List<CategoryInstance> _linked = [];
    List<CompactMeasurement> _measurements = [];
    int _total;
    int _skip;
    bool _loading;
    bool _graphMode;

    /// <summary>
    /// The handlers are kept so Dispose can remove the exact delegate instances that were added; a
    /// new lambda there would not match and would stay subscribed.
    /// </summary>
    Action? _onCategoriesChanged;
    Action<string>? _onAssignmentsChanged;

    /// <summary>
    /// For example, _total 250 gives ceil(2.5) = 3 pages, while _total 0 still gives 1 page; with
    /// _skip 200, CurrentPage is 200 / 100 + 1 = 3.
    /// </summary>
    int TotalPages => Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
    int CurrentPage => _skip / PageSize + 1;
    bool CanGoBackwards => CurrentPage > 1;
    bool CanGoForwards => CurrentPage < TotalPages;

    protected override async Task OnInitializedAsync()
    {
        Title = L["Categories"];

        // InvokeAsync runs Reload on the component's renderer context, because the service events
        // may be raised from elsewhere.
        _onCategoriesChanged = () => InvokeAsync(Reload);
        _onAssignmentsChanged = _ => InvokeAsync(Reload);
        CategoryService.OnCategoriesChanged += _onCategoriesChanged;
        CategoryService.OnAssignmentsChanged += _onAssignmentsChanged;

        await Reload();
    }

    async Task Reload()
    {
        var categories = await CategoryService.GetCategories();
        _categories = categories.Where(category => category.Kind == CategoryKind.Standard).ToList();

        var categoryIds = _categories.Select(category => category.Identifier).ToHashSet();
        var instances = await CategoryService.GetInstances();
        // Only instances whose category passed the Standard filter above are kept.
        _instances = instances.Where(instance => categoryIds.Contains(instance.CategoryId)).ToList();

        var bundles = await MeasurementService.GetMeasurementBundles();
        // Bundles without an identifier are skipped, since a dictionary key cannot be null.
        _bundleNames = bundles.Where(bundle => bundle.Identifier != null)
                              .ToDictionary(bundle => bundle.Identifier!, bundle => bundle.Name);

        _counts.Clear();
        foreach (var instance in _instances)
        {
            // Counts are fetched one awaited call per instance, in sequence.
            _counts[instance.Identifier!] = await CategoryService.CountMeasurementsForInstance(instance);
        }

        if (_selected is not null)
        {
            // Re-resolving by identifier points _selected at the freshly loaded object; if the
            // instance no longer exists it becomes null and the measurement load below is skipped.
            _selected = _instances.FirstOrDefault(instance => instance.Identifier == _selected.Identifier);
        }
        if (_selected is not null)
        {
            await LoadMeasurements();
        }

        StateHasChanged();
    }

    List<CategoryInstance> InstancesOf(CategoryDefinition category) =>
        _instances.Where(instance => instance.CategoryId == category.Identifier).ToList();

    CategoryDefinition? CategoryOf(CategoryInstance instance) =>
        _categories.FirstOrDefault(category => category.Identifier == instance.CategoryId);

    string DisplayName(CategoryDefinition category) =>
        category.IsSystem ? L[CategoryManager.SystemNameKey(category.Identifier!)] : category.Name;

    /// <summary>
    /// Instances with no stored count, or with a null identifier, show 0.
    /// </summary>
    int GetCount(CategoryInstance instance) => _counts.GetValueOrDefault(instance.Identifier ?? "");

    /// <summary>
    /// An unknown bundle id is shown as the raw id, and a null id as an empty string.
    /// </summary>
    string BundleName(string? bundleId) => bundleId is null ? "" : _bundleNames.GetValueOrDefault(bundleId, bundleId);

    string ChipStyle(CategoryInstance instance)
    {
        // The instance color wins, then its category's color, then a neutral gray; the chip uses
        // it at 18% for the background and 45% for the border.
        var color = instance.Color ?? CategoryOf(instance)?.Color ?? "#8e8e93";
        return $"background: color-mix(in srgb, {color} 18%, transparent); border-color: color-mix(in srgb, {color} 45%, transparent)";
    }

    async Task SelectInstance(CategoryInstance instance)
    {
        _selected = instance;
        _graphMode = false;
        _skip = 0;
        await LoadMeasurements();
        StateHasChanged();
    }

    void ToggleGraphMode() => _graphMode = !_graphMode;

    async Task DrillDownFromGraph(CategoryInstance instance) => await SelectInstance(instance);

    async Task LoadMeasurements()
    {
        if (_selected is null)
        {
            return;
        }

        _loading = true;
        // Rendering here shows the loading state before the service calls are awaited.
        StateHasChanged();

        _linked = await CategoryService.GetLinkedInstances(_selected);

        _total = await CategoryService.CountMeasurementsForInstance(_selected);
        // Clamps the offset when the total has shrunk, e.g. _skip 200 with _total 150 gives
        // TotalPages 2 and _skip 100; with _total 0 it becomes 0.
        if (_skip >= _total)
        {
            _skip = Math.Max(0, (TotalPages - 1) * PageSize);
        }

        _measurements = await CategoryService.GetMeasurementsForInstance(_selected, _skip, PageSize);
        _loading = false;
    }

    async Task Previous()
    {
        if (CanGoBackwards)
        {
            _skip -= PageSize;
            await LoadMeasurements();
        }
    }

    async Task Next()
    {
        if (CanGoForwards)
        {
            _skip += PageSize;
            await LoadMeasurements();
        }
    }

    async Task OpenRow(CompactMeasurement measurement)
    {
        // Rows without a bundle id do nothing when opened.
        if (measurement.MeasurementBundleId is not null)
        {
            await MeasurementService.OpenMeasurement(measurement.MeasurementBundleId);
        }
    }

    async Task OpenManager()
    {
        await CorWindow.Open<CategoryManager>();
    }

    public void Dispose()
    {
        // The null checks cover Dispose running before OnInitializedAsync has assigned the
        // handlers.
        if (_onCategoriesChanged is not null)
        {
            CategoryService.OnCategoriesChanged -= _onCategoriesChanged;
        }
        if (_onAssignmentsChanged is not null)
        {
            CategoryService.OnAssignmentsChanged -= _onAssignmentsChanged;
        }
    }
}
