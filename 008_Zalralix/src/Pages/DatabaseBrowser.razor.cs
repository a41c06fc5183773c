/*
 * Blazor page for browsing the measurement vault: it lists the measurement bundles (shown as
 * tables) with their measurement counts and analysed storage sizes, filters them, unfolds one
 * table at a time to page through its measurements, deletes selected tables or measurements, and
 * runs long maintenance jobs on the open database. OnInitializedAsync subscribes to storage and
 * measurement service events, then calls Reload and starts the size analysis. Analysis events
 * refresh the size summaries and the unfolded table's sizes. The filter and selection values are
 * computed properties that re-run their queries on every read. Dispose must remove the exact
 * delegate instances stored in the handler fields.
 */
using System.Collections.Immutable;
using CorUI.Controls;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Database;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.DataVault.Entities.Business.Categories;

namespace Zalralix.Pages;

[Route("/database-browser")]
public partial class DatabaseBrowser : ZalralixWindow, IDisposable
{
    /// <summary>
    /// Sentinel that heads both dropdown option lists; the change handlers and SchemaLabel map it
    /// back to a null filter meaning "all".
    /// </summary>
    private const string AllOption = "";
    /// <summary>How many measurements are fetched per page when a table is unfolded.</summary>
    private const int MeasurementPageSize = 100;

    /// <summary>
    /// Filled by Blazor dependency injection before OnInitializedAsync runs, so the null-forgiving
    /// initialisers are never observed.
    /// </summary>
    [Inject] private IMeasurementService MeasurementService { get; set; } = null!;
    [Inject] private IStorageAnalysisService StorageService { get; set; } = null!;
    [Inject] private ICategoryService CategoryService { get; set; } = null!;
    [Inject] private ISchemaService SchemaService { get; set; } = null!;
    [Inject] private IAlertService AlertService { get; set; } = null!;
    [Inject] private IDatabaseSwitchService DatabaseService { get; set; } = null!;
    [Inject] private CorUI.Services.IFilePickerService FilePickerService { get; set; } = null!;
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    public override int Width { get; set; } = 1200;
    public override int Height { get; set; } = 800;

    /// <summary>
    /// Reload keeps only bundles whose Identifier is non-null, which is why the rest of the class
    /// dereferences Identifier with the null-forgiving operator.
    /// </summary>
    private List<MeasurementBundle> _bundles = new();
    /// <summary>
    /// Measurement count per bundle identifier, cleared and rebuilt on every Reload; a missing key
    /// makes CountText show an ellipsis and the sums treat it as zero.
    /// </summary>
    private readonly Dictionary<string, int> _counts = new();
    private VaultStorageOverview? _overview;
    /// <summary>
    /// Replaced wholesale by ReloadSummaries and keyed by bundle id; a bundle with no analysis data
    /// yet simply has no entry.
    /// </summary>
    private Dictionary<string, BundleSizeSummary> _summaries = new();
    private Dictionary<string, string> _schemaNames = new();
    private List<CategoryDefinition> _categories = new();
    private List<CategoryInstance> _instances = new();
    /// <summary>
    /// Starts true so the first render shows the loading state before Reload has fetched anything.
    /// </summary>
    private bool _loading = true;

    // Search filter on the table name
    private string _searchText = string.Empty;

    // Period filter, based on LastAccessed
    private DateTime? _dateFrom;
    /// <summary>
    /// Inclusive upper bound: FilteredBundles compares against the day after its date, so the whole
    /// selected day passes.
    /// </summary>
    private DateTime? _dateTo;

    // Dropdown filters
    private string? _schemaFilter;
    private string? _instanceFilter;

    /// <summary>Bundle ids which the selected category (instance) uses, for filtering.</summary>
    private HashSet<string>? _categoryBundleIds;

    // Detail state for the unfolded table
    private string? _expandedBundleId;
    /// <summary>
    /// Count of the unfolded table, taken from _counts when it is unfolded; the measurement list
    /// grows page by page towards it.
    /// </summary>
    private int _expandedTotal;
    private bool _expandedLoading;
    private List<CompactMeasurement> _expandedMeasurements = new();
    /// <summary>
    /// Per-measurement sizes of the unfolded table only, keyed by measurement id and reloaded whole
    /// after each page or analysis event.
    /// </summary>
    private Dictionary<string, MeasurementSizeEntry> _expandedSizes = new();

    // Selection state for bulk deletion
    private readonly HashSet<string> _selectedBundleIds = new();
    /// <summary>
    /// Measurement selection belongs to a single bundle, recorded in _selectedMeasurementsBundleId;
    /// ToggleExpand drops it when a different table is unfolded.
    /// </summary>
    private readonly HashSet<string> _selectedMeasurementIds = new();
    private string? _selectedMeasurementsBundleId;
    private bool _deleting;

    /// <summary>
    /// Progress of the table currently being deleted: measurements deleted so far and their total.
    /// </summary>
    private (int Done, int Total)? _deleteProgress;
    /// <summary>
    /// One-based number of the table being deleted and the number of tables in the run; both are
    /// reset to zero in DeleteSelection's finally block.
    /// </summary>
    private int _deleteTableNumber;
    private int _deleteTableCount;

    /// <summary>
    /// Set by StartAnalysis and cleared only by OnAnalysisCompleted; BundleSizeText uses it to tell
    /// "still coming" from "not analysed".
    /// </summary>
    private bool _analysisRunning;
    private double _analysisProgress;

    /// <summary>The open database - shows where the vault lives and drives the maintenance actions.</summary>
    private DatabaseInfo? _activeDatabase;

    /// <summary>Label of the running maintenance operation - <c>null</c> when idle.</summary>
    private string? _maintenanceLabel;
    /// <summary>
    /// Fraction reported by the running maintenance action; only meaningful while _maintenanceLabel
    /// is non-null.
    /// </summary>
    private double _maintenanceProgress;

    /// <summary>
    /// The handlers are kept in fields because event removal needs the same delegate instance; a
    /// fresh lambda in Dispose would remove nothing.
    /// </summary>
    private EventHandler<string>? _onBundleAnalyzed;
    private EventHandler<double>? _onAnalysisProgress;
    private EventHandler? _onAnalysisCompleted;
    private EventHandler<string>? _onBundleMeasurementsChanged;

    protected override async Task OnInitializedAsync()
    {
        // Title comes from the window base class and is localised once at start-up.
        Title = L["Database"];

        // InvokeAsync runs the update on the component's dispatcher whatever thread raises the
        // event; the returned task is deliberately discarded since EventHandler cannot await.
        _onBundleAnalyzed = (_, bundleId) => _ = InvokeAsync(() => OnBundleAnalyzed(bundleId));
        _onAnalysisProgress = (_, progress) => InvokeAsync(() =>
        {
            _analysisProgress = progress;
            StateHasChanged();
        });
        // Method group form; InvokeAsync accepts the Task-returning OnAnalysisCompleted directly.
        _onAnalysisCompleted = (_, _) => InvokeAsync(OnAnalysisCompleted);
        _onBundleMeasurementsChanged = (_, bundleId) => _ = InvokeAsync(() => OnBundleMeasurementsChanged(bundleId));

        // Subscribing before the first Reload means analysis and change events raised during
        // loading are not lost.
        StorageService.BundleAnalyzed += _onBundleAnalyzed;
        StorageService.AnalysisProgressChanged += _onAnalysisProgress;
        StorageService.AnalysisCompleted += _onAnalysisCompleted;
        MeasurementService.BundleMeasurementsChanged += _onBundleMeasurementsChanged;

        // Reload must finish first so the counts exist that IsFullyAnalyzed compares the analysis
        // results against; false asks the service not to force a refresh.
        await Reload();
        await StartAnalysis(false);
    }

    private async Task Reload()
    {
        // Render once now so the loading indicator appears while the awaits below run.
        _loading = true;
        StateHasChanged();

        // When the switch service is unavailable the previous value is kept, null on first load,
        // and every maintenance action then returns early.
        if (DatabaseService.IsAvailable)
            _activeDatabase = await DatabaseService.GetActiveDatabase();

        // Only bundles with an identifier can be addressed
        _bundles = (await MeasurementService.GetMeasurementBundles())
            .Where(bundle => bundle.Identifier is not null).ToList();
        // Schema identifiers must be unique here, because ToDictionary throws on a duplicate key.
        _schemaNames = (await SchemaService.GetAllSchemas())
            .Where(schema => schema.Identifier is not null)
            .ToDictionary(schema => schema.Identifier!, schema => schema.Name);

        // Only categories of bundles are offered as filter values
        _categories = (await CategoryService.GetCategories())
            .Where(category => category.Kind == CategoryKind.Standard).ToList();
        // A set of standard category ids, so instances of any other category kind are dropped from
        // the filter values in one pass.
        var categoryIds = _categories.Select(category => category.Identifier).ToHashSet();
        _instances = (await CategoryService.GetInstances())
            .Where(instance => categoryIds.Contains(instance.CategoryId)).ToList();

        await ReloadSummaries();

        // Counts are fetched one bundle after another; until the loop finishes, CountText shows an
        // ellipsis for bundles not yet counted.
        _counts.Clear();
        foreach (var bundle in _bundles)
            _counts[bundle.Identifier!] = await MeasurementService.GetMeasurementCount(bundle);

        // Keep an expanded table in sync after it changed elsewhere
        if (_expandedBundleId is not null)
        {
            // The unfolded table still exists: restart paging from offset zero with the fresh
            // count instead of appending to stale rows.
            if (_bundles.Any(bundle => bundle.Identifier == _expandedBundleId))
            {
                _expandedMeasurements = new();
                _expandedTotal = _counts.GetValueOrDefault(_expandedBundleId);
                await LoadMoreMeasurements();
            }
            else
            {
                // The unfolded table disappeared, so collapse it rather than keep rows of a
                // deleted bundle.
                _expandedBundleId = null;
                _expandedMeasurements = new();
                _expandedSizes = new();
            }
        }

        // The list is shown before the storage overview arrives, which costs a second render but
        // keeps the page responsive.
        _loading = false;
        StateHasChanged();

        _overview = await StorageService.GetOverview();
        StateHasChanged();
    }

    private async Task ReloadSummaries()
    {
        var summaries = await StorageService.GetBundleSummaries();
        // Keyed by BundleId; like the schema names, a duplicate id would make ToDictionary throw.
        _summaries = summaries.ToDictionary(summary => summary.BundleId, summary => summary);
    }

    /// <summary>
    /// Counts the instance filter as active as soon as it is chosen, even before its bundle id set
    /// has loaded.
    /// </summary>
    private bool HasActiveFilters =>
        !string.IsNullOrWhiteSpace(_searchText) || _dateFrom is not null || _dateTo is not null
        || _schemaFilter is not null || _instanceFilter is not null;

    /// <summary>
    /// Recomputed on every access, so FilteredMeasurementTotal, FilteredSizeText and
    /// AllFilteredSelected each run the whole query again.
    /// </summary>
    private List<MeasurementBundle> FilteredBundles
    {
        get
        {
            IEnumerable<MeasurementBundle> query = _bundles;

            if (!string.IsNullOrWhiteSpace(_searchText))
                query = query.Where(bundle => bundle.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase));

            // The lower bound compares the full DateTime, so a time part on _dateFrom excludes
            // earlier accesses that same day.
            if (_dateFrom is not null)
                query = query.Where(bundle => bundle.LastAccessed >= _dateFrom.Value);
            // Example: _dateTo of 5 March 14:30 becomes 6 March 00:00, so a bundle last accessed
            // at 23:59 on 5 March still passes.
            if (_dateTo is not null)
                query = query.Where(bundle => bundle.LastAccessed < _dateTo.Value.Date.AddDays(1));

            if (_schemaFilter is not null)
                query = query.Where(bundle => bundle.SchemaId == _schemaFilter);
            // Applied only once a bundle id set exists; until the lookup in
            // OnInstanceFilterChanged completes, the set from the previous state is used.
            if (_instanceFilter is not null && _categoryBundleIds is not null)
                query = query.Where(bundle => _categoryBundleIds.Contains(bundle.Identifier!));

            return query.ToList();
        }
    }

    private int FilteredMeasurementTotal => FilteredBundles.Sum(bundle => _counts.GetValueOrDefault(bundle.Identifier!));

    private string FilteredSizeText
    {
        get
        {
            var bundles = FilteredBundles;
            // Bundles with only partial analysis still add their analysed bytes to the total; they
            // just do not count as analysed.
            var analyzed = bundles.Count(bundle => IsFullyAnalyzed(bundle.Identifier!));
            var total = bundles.Sum(bundle => _summaries.GetValueOrDefault(bundle.Identifier!)?.TotalBytes ?? 0);

            if (analyzed == 0)
                return L["Sizes not analyzed yet"];

            // Example: three filtered tables, two fully analysed, totalling 1.5 GB gives "1.5 GB
            // (2 of 3 tables analyzed)".
            return analyzed < bundles.Count
                ? L["{0} ({1} of {2} tables analyzed)", ByteFormat.Format(total), analyzed, bundles.Count]
                : ByteFormat.Format(total);
        }
    }

    private List<string> SchemaOptions
    {
        get
        {
            // Only schemas used by at least one bundle are offered, sorted by their display label
            // rather than by id.
            var options = new List<string> { AllOption };
            options.AddRange(_bundles.Select(bundle => bundle.SchemaId)
                .Where(schemaId => schemaId is not null).Select(schemaId => schemaId!).Distinct()
                .OrderBy(schemaId => SchemaLabel(schemaId)));
            return options;
        }
    }

    /// <summary>
    /// An id with no known schema name is shown as the raw id.
    /// </summary>
    private string SchemaLabel(string? schemaId) => schemaId switch
    {
        null or AllOption => L["All devices"],
        _ => _schemaNames.GetValueOrDefault(schemaId, schemaId)
    };

    private List<string> InstanceOptions
    {
        get
        {
            var options = new List<string> { AllOption };
            // Sorted by category name first, so instances of the same category sit together, then
            // by instance name.
            options.AddRange(_instances.Where(instance => instance.Identifier is not null)
                .OrderBy(instance => CategoryName(instance.CategoryId)).ThenBy(instance => instance.Name)
                .Select(instance => instance.Identifier!));
            return options;
        }
    }

    private string InstanceLabel(string? instanceId)
    {
        if (string.IsNullOrEmpty(instanceId))
            return L["All categories"];

        var instance = _instances.FirstOrDefault(candidate => candidate.Identifier == instanceId);
        // Unknown instances fall back to the raw id; known ones read "Category: Instance".
        return instance is null ? instanceId : $"{CategoryName(instance.CategoryId)}: {instance.Name}";
    }

    private string CategoryName(string categoryId)
    {
        var category = _categories.FirstOrDefault(candidate => candidate.Identifier == categoryId);
        // System categories are shown by their localised name looked up via CategoryManager; user
        // categories by their stored name.
        return category is null ? categoryId : category.IsSystem ? L[CategoryManager.SystemNameKey(category.Identifier)] : category.Name;
    }

    private void OnSchemaFilterChanged(string value) => _schemaFilter = value == AllOption ? null : value;

    /// <summary>
    /// Blazor re-renders after an event handler completes, so the early return needs no explicit
    /// StateHasChanged.
    /// </summary>
    private async Task OnInstanceFilterChanged(string value)
    {
        if (value == AllOption)
        {
            _instanceFilter = null;
            _categoryBundleIds = null;
            return;
        }

        _instanceFilter = value;
        var instance = _instances.FirstOrDefault(candidate => candidate.Identifier == value);
        // An id that matches no loaded instance yields an empty set, which filters every table
        // out.
        _categoryBundleIds = instance is null ? new() : (await CategoryService.GetBundleIdsForInstance(instance)).ToHashSet();
        StateHasChanged();
    }

    private void ResetFilters()
    {
        _searchText = string.Empty;
        _dateFrom = null;
        _dateTo = null;
        _schemaFilter = null;
        _instanceFilter = null;
        _categoryBundleIds = null;
    }

    /// <summary>
    /// A bundle with zero or unknown count counts as analysed; otherwise its summary must cover
    /// every measurement, e.g. 80 analysed of 120 is not.
    /// </summary>
    private bool IsFullyAnalyzed(string bundleId)
    {
        var count = _counts.GetValueOrDefault(bundleId);
        return count == 0 || (_summaries.TryGetValue(bundleId, out var summary) && summary.AnalyzedCount >= count);
    }

    private string CountText(string bundleId) =>
        _counts.TryGetValue(bundleId, out var count) ? count.ToString() : "…";

    /// <summary>
    /// No summary shows an ellipsis while analysis runs and a dash otherwise; a partial summary
    /// shows its bytes followed by an ellipsis.
    /// </summary>
    private string BundleSizeText(string bundleId)
    {
        if (!_summaries.TryGetValue(bundleId, out var summary))
            return _analysisRunning ? "…" : "–";

        var text = ByteFormat.Format(summary.TotalBytes);
        return IsFullyAnalyzed(bundleId) ? text : text + " …";
    }

    private string MeasurementSizeText(CompactMeasurement measurement) =>
        measurement.Identifier is not null && _expandedSizes.TryGetValue(measurement.Identifier, out var size)
            ? ByteFormat.Format(size.TotalBytes)
            : "…";

    private string FileCountText(CompactMeasurement measurement) =>
        measurement.Identifier is not null && _expandedSizes.TryGetValue(measurement.Identifier, out var size)
            ? size.FileCount.ToString()
            : "";

    /// <summary>
    /// The flag is set before the service call so progress and completion events arriving during
    /// the await find it already true.
    /// </summary>
    private async Task StartAnalysis(bool forceRefresh)
    {
        _analysisRunning = true;
        _analysisProgress = 0;
        await StorageService.StartAnalysis(forceRefresh);
    }

    /// <summary>
    /// _analysisRunning stays set here; it is cleared when the AnalysisCompleted handler runs.
    /// </summary>
    private void CancelAnalysis() => StorageService.CancelAnalysis();

    /// <summary>
    /// Summaries are reloaded for all bundles, but per-measurement sizes only if the analysed
    /// bundle is the unfolded one.
    /// </summary>
    private async Task OnBundleAnalyzed(string bundleId)
    {
        await ReloadSummaries();
        if (_expandedBundleId == bundleId)
            await ReloadExpandedSizes();
        StateHasChanged();
    }

    private async Task OnAnalysisCompleted()
    {
        _analysisRunning = false;
        await ReloadSummaries();
        if (_expandedBundleId is not null)
            await ReloadExpandedSizes();
        StateHasChanged();
    }

    /// <summary>The measurements of a table changed elsewhere.</summary>
    private async Task OnBundleMeasurementsChanged(string bundleId)
    {
        // A change made elsewhere can alter counts and sizes, so the full reload is followed by a
        // non-forced analysis run.
        await Reload();
        await StartAnalysis(false);
    }

    private async Task ToggleExpand(string bundleId)
    {
        // Switching to another table drops a measurement selection made in a different table;
        // collapsing the owning table keeps it.
        if (_selectedMeasurementsBundleId != bundleId)
        {
            _selectedMeasurementIds.Clear();
            _selectedMeasurementsBundleId = null;
        }

        if (_expandedBundleId == bundleId)
        {
            _expandedBundleId = null;
            _expandedMeasurements = new();
            _expandedSizes = new();
            return;
        }

        // Unfolding replaces any previously unfolded table, since only one can be open at a time.
        _expandedBundleId = bundleId;
        _expandedMeasurements = new();
        _expandedTotal = _counts.GetValueOrDefault(bundleId);
        await LoadMoreMeasurements();
    }

    /// <summary>
    /// Pages by offset: the number of rows already loaded is the skip, MeasurementPageSize the
    /// take, e.g. with 200 rows loaded the next call fetches rows 200 to 299.
    /// </summary>
    private async Task LoadMoreMeasurements()
    {
        // Captured before the awaits so the check after loading compares against the table that
        // was unfolded when this call started.
        var bundleId = _expandedBundleId;
        var bundle = _bundles.FirstOrDefault(candidate => candidate.Identifier == bundleId);
        if (bundle is null)
            return;

        // Keep showing the previous rows while the next page is loading, so unfolding
        // more does not collapse the list back to a spinner
        _expandedLoading = _expandedMeasurements.Count == 0;
        StateHasChanged();

        var page = new List<CompactMeasurement>();
        await foreach (var measurement in MeasurementService.GetSortedMeasurements(bundle, null, true,
            default, _expandedMeasurements.Count, MeasurementPageSize))
            page.Add(measurement);

        // The user may have unfolded another table, or collapsed this one, while the page was loading
        if (_expandedBundleId != bundleId)
            return;

        // Sizes are reloaded for the whole bundle after each page so the new rows get their size
        // and file count.
        _expandedMeasurements.AddRange(page);
        await ReloadExpandedSizes();
        _expandedLoading = false;
        StateHasChanged();
    }

    private async Task ReloadExpandedSizes()
    {
        if (_expandedBundleId is null)
        {
            _expandedSizes = new();
            return;
        }

        // Reads the id before awaiting; the result replaces the dictionary wholesale.
        var sizes = await StorageService.GetMeasurementSizes(_expandedBundleId);
        _expandedSizes = sizes.ToDictionary(entry => entry.MeasurementId, entry => entry);
    }

    private bool HasSelection => _selectedBundleIds.Count > 0 || _selectedMeasurementIds.Count > 0;

    /// <summary>
    /// Bundles with a ManagedBy value cannot be selected, so only the rest count; an empty result
    /// returns false so the header box is unchecked on an empty list.
    /// </summary>
    private bool AllFilteredSelected
    {
        get
        {
            var deletable = FilteredBundles.Where(bundle => bundle.ManagedBy is null).ToList();
            return deletable.Count > 0 && deletable.All(bundle => _selectedBundleIds.Contains(bundle.Identifier!));
        }
    }

    private string SelectionText
    {
        get
        {
            var measurementCount = MeasurementSelectionCount;
            var parts = new List<string>();
            if (_selectedBundleIds.Count > 0)
                parts.Add(LocalizerPlural.Plural(L, _selectedBundleIds.Count, "{0} table", "{0} tables"));
            if (measurementCount > 0)
                parts.Add(LocalizerPlural.Plural(L, measurementCount, "{0} measurement", "{0} measurements"));

            var bytes = SelectionBytes;
            // Example: two tables and five measurements totalling 3 MB read "2 tables, 5
            // measurements selected (3 MB)"; with no known bytes the size part is omitted.
            return bytes > 0 ? L["{0} selected ({1})", string.Join(", ", parts), ByteFormat.Format(bytes)]
                : L["{0} selected", string.Join(", ", parts)];
        }
    }

    /// <summary>Measurements only count as a selection if their table is not selected - whole tables are deleted anyway.</summary>
    private int MeasurementSelectionCount =>
        _selectedMeasurementsBundleId is null || _selectedBundleIds.Contains(_selectedMeasurementsBundleId)
            ? 0 : _selectedMeasurementIds.Count;

    /// <summary>
    /// Measurement bytes come from _expandedSizes, so only sizes of the currently unfolded table
    /// are known; anything missing counts as zero.
    /// </summary>
    private long SelectionBytes
    {
        get
        {
            var bytes = _selectedBundleIds.Sum(bundleId => _summaries.GetValueOrDefault(bundleId)?.TotalBytes ?? 0);
            if (MeasurementSelectionCount > 0)
                bytes += _selectedMeasurementIds.Sum(id => _expandedSizes.GetValueOrDefault(id)?.TotalBytes ?? 0);
            return bytes;
        }
    }

    private void ToggleBundleSelection(string bundleId, ChangeEventArgs args)
    {
        // Checkbox change events carry a boxed bool, so the pattern match treats any other value
        // as unchecked.
        if (args.Value is true)
            _selectedBundleIds.Add(bundleId);
        else
            _selectedBundleIds.Remove(bundleId);
    }

    private void ToggleMeasurementSelection(CompactMeasurement measurement, ChangeEventArgs args)
    {
        if (measurement.Identifier is null)
            return;

        // Records which table the selected measurements belong to, so deletion targets the right
        // bundle.
        _selectedMeasurementsBundleId = _expandedBundleId;
        if (args.Value is true)
            _selectedMeasurementIds.Add(measurement.Identifier);
        else
            _selectedMeasurementIds.Remove(measurement.Identifier);
    }

    private void ToggleSelectAll(ChangeEventArgs args)
    {
        // Clears the whole table selection first, so unchecking also removes tables outside the
        // current filter.
        _selectedBundleIds.Clear();
        if (args.Value is true)
            foreach (var bundle in FilteredBundles.Where(bundle => bundle.ManagedBy is null))
                _selectedBundleIds.Add(bundle.Identifier!);
    }

    private void ClearSelection()
    {
        _selectedBundleIds.Clear();
        _selectedMeasurementIds.Clear();
        _selectedMeasurementsBundleId = null;
    }

    private async Task DeleteSelection()
    {
        // Guards against a second run while a deletion is in progress and against an empty
        // selection.
        if (_deleting || !HasSelection)
            return;

        // Counts and size are captured before the dialog so the confirmation text matches what is
        // deleted.
        var tables = _selectedBundleIds.Count;
        var measurementCount = MeasurementSelectionCount;
        var sizeText = SelectionBytes > 0 ? $" ({ByteFormat.Format(SelectionBytes)})" : "";

        // Picks one of three texts: tables and measurements together, tables only, or measurements
        // only.
        var description = tables > 0 && measurementCount > 0
            ? L["This permanently deletes {0} and {1} including all attachments{2}.",
                LocalizerPlural.Plural(L, tables, "{0} table", "{0} tables"),
                LocalizerPlural.Plural(L, measurementCount, "{0} measurement", "{0} measurements"), sizeText]
            : tables > 0
                ? LocalizerPlural.PluralFormat(L, tables, "This permanently deletes {0} table including all measurements and attachments{1}.",
                    "This permanently deletes {0} tables including all measurements and attachments{1}.", tables, sizeText)
                : LocalizerPlural.PluralFormat(L, measurementCount, "This permanently deletes {0} measurement including its attachments{1}.",
                    "This permanently deletes {0} measurements including their attachments{1}.", measurementCount, sizeText);

        var confirmed = await AlertService.ShowConfirm(L["Delete from database?"], description,
            new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger });
        if (!confirmed)
            return;

        _deleting = true;
        StateHasChanged();

        try
        {
            // MeasurementSelectionCount is non-zero only when the measurements' table is not
            // itself selected, so a table is never handled twice.
            if (measurementCount > 0 && _selectedMeasurementsBundleId is not null)
                await MeasurementService.DeleteMeasurements(_selectedMeasurementsBundleId, _selectedMeasurementIds.ToList());

            var bundleIds = _selectedBundleIds.ToList();
            _deleteTableCount = bundleIds.Count;
            // Progress posts its callback to the context captured at construction, and InvokeAsync
            // then schedules a render for each update.
            var progress = new Progress<(int Done, int Total)>(value =>
            {
                _deleteProgress = value;
                InvokeAsync(StateHasChanged);
            });

            foreach (var bundleId in bundleIds)
            {
                // Progress is reset per table so the previous table's final count is not shown for
                // the next one.
                _deleteTableNumber++;
                _deleteProgress = null;
                StateHasChanged();

                await MeasurementService.DeleteMeasurementBundle(bundleId, progress);
                // Drops the storage service's size data for the deleted bundle before the reload
                // below.
                await StorageService.InvalidateBundle(bundleId);
                if (_expandedBundleId == bundleId)
                {
                    _expandedBundleId = null;
                    _expandedMeasurements = new();
                    _expandedSizes = new();
                }
            }

            // Selection is cleared before Reload so no ids of deleted tables remain selected.
            ClearSelection();
            await Reload();
            await StartAnalysis(false);
        }
        finally
        {
            _deleting = false;
            _deleteProgress = null;
            _deleteTableNumber = 0;
            _deleteTableCount = 0;
        }
    }

    private string DeleteProgressText(int done, int total)
    {
        // Both numbers use the current culture's digit grouping, and the plural form follows the
        // total, e.g. "40 of 250 measurements deleted".
        var measurements = LocalizerPlural.PluralFormat(L, total, "{0} of {1} measurement deleted",
            "{0} of {1} measurements deleted", done.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
            total.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)).Value;

        // A run over several tables prefixes the table position, e.g. "Table 2 of 3: 40 of 250
        // measurements deleted".
        return _deleteTableCount > 1
            ? $"{L["Table {0} of {1}", _deleteTableNumber, _deleteTableCount]}: {measurements}"
            : measurements;
    }

    private async Task OpenBundle(string bundleId) =>
        await MeasurementService.OpenMeasurement(bundleId);

    private async Task OpenMeasurementRow(string bundleId, CompactMeasurement measurement) =>
        await MeasurementService.OpenMeasurement(bundleId, null, null, false, measurement.Identifier);

    /// <summary>Opens the dialog that cleans up orphaned attachments.</summary>
    private async Task OpenCleanupDialog()
    {
        // The dialog must complete this source; true signals that something was removed and the
        // storage overview is stale.
        var completion = new TaskCompletionSource<bool>();
        await CorUI.CorDialog.Open<OrphanCleanupDialog>(
            dialog => dialog.Completion = completion);

        if (await completion.Task)
        {
            _overview = await StorageService.GetOverview();
            await Reload();
        }
    }

    /// <summary>Moves the database to another folder and switches to it.</summary>
    private async Task MoveDatabase()
    {
        if (_activeDatabase is null)
            return;

        var folder = await FilePickerService.PickFolderAsync(new()
        {
            Title = L["Choose the new location"],
        });
        if (folder is null)
            return;

        // Keeps the file name and changes only the folder; a target equal to the current path,
        // compared case-insensitively on full paths, is a no-op.
        var target = Path.Combine(folder, Path.GetFileName(_activeDatabase.Path));
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(_activeDatabase.Path), StringComparison.OrdinalIgnoreCase))
            return;

        if (!await AlertService.ShowConfirm(L["Move database?"],
            L["The database will be moved to {0} and used from there. Do not interrupt the move.", target],
            new() { ConfirmButton = L["Move"], CancelButton = L["Cancel"] }))
            return;

        await RunMaintenance(L["Moving database..."],
            progress => DatabaseService.MoveDatabase(target, progress));
    }

    /// <summary>Copies the database with all attachments into a folder - a manual backup.</summary>
    private async Task ExportDatabaseFolder()
    {
        if (_activeDatabase is null)
            return;

        var folder = await FilePickerService.PickFolderAsync(new()
        {
            Title = L["Choose the export destination"],
        });
        if (folder is null)
            return;

        var target = Path.Combine(folder, Path.GetFileName(_activeDatabase.Path));
        // Unlike a move, choosing the current location is reported as an error instead of being
        // silently ignored.
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(_activeDatabase.Path), StringComparison.OrdinalIgnoreCase))
        {
            await AlertService.ShowError(L["Error"], L["The export destination must differ from the database location."]);
            return;
        }

        await RunMaintenance(L["Exporting database..."],
            progress => DatabaseService.ExportDatabase(target, false, progress));
    }

    /// <summary>Packs the database and its attachments into a ZIP archive.</summary>
    private async Task ExportDatabaseZip()
    {
        if (_activeDatabase is null)
            return;

        var file = await FilePickerService.SaveFileAsync(new()
        {
            Title = L["Export as ZIP"],
            DefaultFileName = (_activeDatabase.Name ?? "database") + ".zip",
            Filter = "ZIP|*.zip",
        });
        // Null means the save dialog was cancelled.
        if (file is not { } target)
            return;

        await RunMaintenance(L["Exporting database..."],
            progress => DatabaseService.ExportDatabase(target, true, progress));
    }

    /// <summary>Encrypts a plain database, or changes the password of an encrypted one.</summary>
    private async Task SetPassword()
    {
        var completion = new TaskCompletionSource<string?>();
        await CorUI.CorDialog.Open<VaultPasswordDialog>(dialog => dialog.Completion = completion);
        // A null result means the dialog was cancelled; otherwise the entered password encrypts or
        // re-keys the database.
        if (await completion.Task is not { } password)
            return;

        await RunMaintenance(L["Encrypting database..."],
            progress => DatabaseService.ChangePassword(password, progress));
    }

    /// <summary>Decrypts and removes the password.</summary>
    private async Task RemovePassword()
    {
        if (!await AlertService.ShowConfirm(L["Remove password?"],
            L["The database and its attachments will be stored unencrypted again."],
            new() { ConfirmButton = L["Remove password"], CancelButton = L["Cancel"], Style = AlertStyle.Warning }))
            return;

        // A null password removes the encryption
        await RunMaintenance(L["Decrypting database..."],
            progress => DatabaseService.ChangePassword(null, progress));
    }

    /// <summary>Runs a long database maintenance operation, showing its progress in the sidebar.</summary>
    private async Task RunMaintenance(string label, Func<IProgress<double>, Task> action)
    {
        // A non-null label marks maintenance as running and shows its progress; the finally block
        // resets it to null.
        _maintenanceLabel = label;
        _maintenanceProgress = 0;
        StateHasChanged();

        // Created on the component's context, so reports from the background task are posted back
        // there before re-rendering.
        var progress = new Progress<double>(value =>
        {
            _maintenanceProgress = value;
            InvokeAsync(StateHasChanged);
        });

        try
        {
            // Task.Run moves the action off the component's context so the page keeps rendering
            // progress.
            await Task.Run(() => action(progress));
        }
        catch (Exception exception)
        {
            // Any failure is shown as an alert instead of propagating out of the button handler.
            await AlertService.ShowError(L["Error"], exception.Message);
        }
        finally
        {
            _maintenanceLabel = null;
            // Reload runs even after a failure, refreshing _activeDatabase so a moved or re-keyed
            // database is shown with its current state.
            await Reload();
        }
    }

    public void Dispose()
    {
        // The null checks cover disposal before OnInitializedAsync has created the handlers.
        if (_onBundleAnalyzed is not null)
            StorageService.BundleAnalyzed -= _onBundleAnalyzed;
        if (_onAnalysisProgress is not null)
            StorageService.AnalysisProgressChanged -= _onAnalysisProgress;
        if (_onAnalysisCompleted is not null)
            StorageService.AnalysisCompleted -= _onAnalysisCompleted;
        if (_onBundleMeasurementsChanged is not null)
            MeasurementService.BundleMeasurementsChanged -= _onBundleMeasurementsChanged;
    }
}
