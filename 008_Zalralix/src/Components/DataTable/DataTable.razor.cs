/*
 * Shows the measurements of one bundle as a sortable grid that can also be flipped into a
 * transposed layout with one column per measurement. Rows stream in from the data table service on
 * a background task, are flushed to the UI in batches, and are split into pinned and unpinned
 * lists that the view renders separately. Column order, pinning, visibility, sort and the
 * transposed flag are read from the service configuration and written back to it when the user
 * changes them. A JavaScript module loaded on first render reports drags, keys, scrolling and
 * label resizes through the JS-invokable methods. Selection lives in the service's observable set
 * and is mirrored locally so each row can check it cheaply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CorUI;
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Components.Categories;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Vault.Formulas;
using Schema;
using TextCopy;

namespace Zalralix.Components.DataTable;

public partial class DataTable : ComponentBase, IDisposable
{
    /// <summary>
    /// Lets OnParametersSetAsync do its subscriptions and first load on its first call only; later
    /// parameter changes are ignored.
    /// </summary>
    private bool _initialStart = true;
    /// <summary>
    /// Set on the first parameter pass when an initial id was given, and cleared by
    /// ApplyInitialSelection so that selection is applied after one load only.
    /// </summary>
    private bool _initialSelectionPending;
    private string _sortColumn;

    /// <summary>
    /// These handlers are created once and kept in fields so Dispose can unsubscribe the exact same
    /// delegate instances; a fresh lambda in Dispose would not match and the subscription would
    /// stay.
    /// </summary>
    private readonly Action _onUseRelativeValuesChanged;

    private readonly Action _onReferencesChanged;
    private readonly Action _onFormulaConfigChanged;
    private readonly Action _onFiltersChanged;

    private bool _sortAscending = true;
    /// <summary>
    /// Belongs to the newest load; LoadData cancels and replaces it so only one load's batches ever
    /// reach the rows.
    /// </summary>
    private CancellationTokenSource _loadDataCancellationTokenSource;
    private const int BatchSize = 50;
    private readonly TimeSpan _maxUiInterval = TimeSpan.FromMilliseconds(50);

    private ElementReference _tableElement;
    private IJSObjectReference _dragModule;
    private DotNetObjectReference<DataTable> _selfReference;
    private Menu _sharedMenu;
    private Menu _filterMenu;
    private ColumnDefinition _filterColumn;

    /// <summary>
    /// Which kind of thing the shared context menu is currently showing — its buttons change, while the menu itself
    /// stays one component.
    /// </summary>
    private ContextMenuKind _contextKind = ContextMenuKind.None;

    private CompactMeasurement _contextItem;
    private ReferenceTolerance _contextReference;
    private ColumnDefinition _contextColumn;
    private object _contextValue;
    private bool _contextRowPinned;

    private enum ContextMenuKind
    {
        None,
        Cell,
        Reference,
        Header
    }
    
    /// <summary>
    /// Every row of the current load, in the order the service returned, pinned rows included;
    /// keyboard navigation indexes into this list.
    /// </summary>
    private List<CompactMeasurement> SortedMeasurements { get; set; } = new List<CompactMeasurement>();
    /// <summary>
    /// Pinned rows in the order they were pinned, loaded by id from the configuration and shown
    /// above the sorted rows.
    /// </summary>
    private List<CompactMeasurement> PinnedMeasurements { get; } = new List<CompactMeasurement>();
    /// <summary>
    /// The sorted rows minus the pinned ones; the same list instance as SortedMeasurements when
    /// nothing is pinned.
    /// </summary>
    private List<CompactMeasurement> UnpinnedRows { get; set; } = new List<CompactMeasurement>();
    private List<ColumnDefinition> Columns { get; set; } = new List<ColumnDefinition>();
    private List<ColumnDefinition> VisibleColumns { get; set; } = new List<ColumnDefinition>();
    /// <summary>
    /// Maps each visible pinned column id to its position among the visible pinned columns, used
    /// for the sticky left and top offsets.
    /// </summary>
    private Dictionary<string, int> PinnedColumnOffsets { get; } = new Dictionary<string, int>();
    /// <summary>
    /// Ids of columns hidden automatically because no loaded row or reference has a value there;
    /// refilled by RecomputeEmptyColumns.
    /// </summary>
    private readonly HashSet<string> _emptyColumnIds = new();

    [Inject] private IDataTableService DataTableService { get; set; }
    [Inject] private ZalralixBridgeService BridgeService { get; set; }
    [Inject] private IJSRuntime JsRuntime { get; set; }
    [Inject] private IViewPreferencesService Preferences { get; set; }
    [Inject] private IStringLocalizer<Global> L { get; set; }

    private bool UseRelativeValues { get; set; }

    public DataTable()
    {
        // Service events may fire off the renderer's context, so each handler marshals its work
        // through InvokeAsync.
        _onUseRelativeValuesChanged = () => InvokeAsync(HandleUseRelativeValuesChanged);
        _onReferencesChanged = () => InvokeAsync(HandleReferencesChanged);
        _onFormulaConfigChanged = () => InvokeAsync(HandleFormulaConfigChanged);
        _onFiltersChanged = () => InvokeAsync(LoadData);
    }

    private async Task HandleFormulaConfigChanged()
    {
        // Columns are rebuilt first so pinned rows and the reload see the new metric set.
        BuildColumns();
        await LoadPinnedMeasurements();
        await LoadData();
    }

    [Parameter] public string BundleId { get; set; }
    [Parameter] public CompactMeasurement SelectedMeasurement { get; set; }
    [Parameter] public EventCallback<CompactMeasurement> SelectedMeasurementChanged { get; set; }

    [Parameter]
    public string InitialSelectedMeasurementId { get; set; }

    [Parameter] public bool Loading { get; set; }

    [Parameter] public EventCallback<bool> LoadingChanged { get; set; }

    private IEnumerable<CompactMeasurement> DisplayMeasurements
    {
        get
        {
            // Pinned rows come first; the sorted rows follow with any pinned ones skipped, so no
            // row appears twice.
            foreach (var measurement in PinnedMeasurements)
                yield return measurement;

            foreach (var measurement in SortedMeasurements)
                if (!IsPinnedRow(measurement))
                    yield return measurement;
        }
    }

    private bool IsPinnedRow(CompactMeasurement measurement)
    {
        // Matches by identifier with a linear scan, so a row from a fresh load still counts as
        // pinned even though it is a different instance.
        return PinnedMeasurements.Any(pinned => pinned.Identifier == measurement.Identifier);
    }

    private int PinnedRowIndex(CompactMeasurement measurement)
    {
        return PinnedMeasurements.FindIndex(pinned => pinned.Identifier == measurement.Identifier);
    }

    private bool IsLastPinnedColumn(ColumnDefinition column)
    {
        return column.Pinned && column.Id == _lastPinnedColumnId;
    }

    private bool IsLastReferenceRow(int referenceIndex)
    {
        // The last reference row only draws the closing border when no pinned rows follow it.
        return referenceIndex == DataTableService.AllReferences.Count - 1 && PinnedMeasurements.Count == 0;
    }

    private bool IsLastPinnedRow(CompactMeasurement measurement)
    {
        return PinnedMeasurements.Count > 0 && PinnedMeasurements[^1].Identifier == measurement.Identifier;
    }

    public bool Transposed { get; private set; }

    /// <summary>
    /// Recomputes the unpinned rows from <see cref="SortedMeasurements"/>; without pinned rows the sorted list is
    /// used as it is.
    /// </summary>
    private void RefreshUnpinnedRows()
    {
        // With pinned rows the unpinned list is a filtered copy; the handler caches are cleared in
        // both cases because row instances may have changed.
        UnpinnedRows = PinnedMeasurements.Count == 0 ? SortedMeasurements : SortedMeasurements.FindAll(measurement => !IsPinnedRow(measurement));
        ClearRowHandlerCaches();
    }

    /// <summary>
    /// Row data changed, so every cached per-row event handler now points at a dead row — drop them all and let them
    /// be rebuilt lazily once the view re-renders.
    /// </summary>
    private void ClearRowHandlerCaches()
    {
        _rowClickHandlers.Clear();
        _rowDoubleClickHandlers.Clear();
        _rowSelectHandlers.Clear();
        _rowPinHandlers.Clear();
        _cellMenuHandlers.Clear();
    }

    /// <summary>
    /// EventCallback captures the receiving component (<c>this</c> = DataTable), so caching them per row means a
    /// re-render of DataTable no longer forces Blazor to patch the <c>@onclick</c>/<c>@onchange</c>/… attributes on
    /// every cell and checkbox.
    /// </summary>
    private Func<Task> RowClickHandler(CompactMeasurement item)
    {
        // A row without an identifier falls back to the empty-string key, so all such rows share
        // one cached handler.
        var key = item.Identifier ?? "";
        if (!_rowClickHandlers.TryGetValue(key, out var handler))
            _rowClickHandlers[key] = handler = () => OnRowClick(item);
        return handler;
    }

    private Func<Task> RowDoubleClickHandler(CompactMeasurement item)
    {
        var key = item.Identifier ?? "";
        if (!_rowDoubleClickHandlers.TryGetValue(key, out var handler))
            _rowDoubleClickHandlers[key] = handler = () => OnRowDoubleClick(item);
        return handler;
    }

    private Action<ChangeEventArgs> RowSelectHandler(CompactMeasurement item)
    {
        var key = item.Identifier ?? "";
        if (!_rowSelectHandlers.TryGetValue(key, out var handler))
            _rowSelectHandlers[key] = handler = args => SelectMeasurement(item, args);
        return handler;
    }

    private Func<Task> RowPinHandler(CompactMeasurement item)
    {
        var key = item.Identifier ?? "";
        if (!_rowPinHandlers.TryGetValue(key, out var handler))
            _rowPinHandlers[key] = handler = () => TogglePinRow(item);
        return handler;
    }

    private Func<MouseEventArgs, Task> CellMenuHandler(CompactMeasurement item, ColumnDefinition column)
    {
        var key = (item.Identifier ?? "", column.Id);
        if (!_cellMenuHandlers.TryGetValue(key, out var handler))
            _cellMenuHandlers[key] = handler = _ => OpenCellMenu(_, item, column, CellValue(item, column));
        return handler;
    }

    /// <summary>
    /// <see cref="DataTableService.SelectedMeasurements"/> is owned elsewhere too (keyboard, updating-model flow), so
    /// only react to the notification kind that says what actually happened. The catch-all covers resets and any
    /// unexpected action by falling back to a full resync.
    /// </summary>
    private void OnSelectionCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
        switch (args.Action)
        {
            // Add and Remove update the mirror one id at a time; ids that are not strings are
            // ignored.
            case NotifyCollectionChangedAction.Add:
                foreach (var id in args.NewItems?.OfType<string>() ?? Array.Empty<string>())
                    _selectedIds.Add(id);
                break;
            case NotifyCollectionChangedAction.Remove:
                foreach (var id in args.OldItems?.OfType<string>() ?? Array.Empty<string>())
                    _selectedIds.Remove(id);
                break;
            // Reset, Replace and Move rebuild the mirror from the service set, so it never drifts
            // from the source.
            default:
                _selectedIds.Clear();
                _selectedIds.UnionWith(DataTableService.SelectedMeasurements);
                break;
        }
    }

    /// <summary>
    /// Per-row checkbox state from the mirrored set instead of <c>SelectedMeasurements.Contains(...)</c>, which goes
    /// through the whole measurement-service surface on every single row.
    /// </summary>
    private bool IsSelected(CompactMeasurement measurement)
    {
        return measurement.Identifier is not null && _selectedIds.Contains(measurement.Identifier);
    }
    
    private sealed record ValueLookup(Dictionary<string, object> Meta, Dictionary<string, object> Data);
    /// <summary>
    /// Keyed by measurement instance: each row's lookup is built once on first access and goes away
    /// together with the row, so a new load builds fresh lookups.
    /// </summary>
    private static readonly ConditionalWeakTable<CompactMeasurement, ValueLookup> ValueLookups = new();

    public async Task LoadData()
    {
        await InvokeAsync(async () =>
        {
            // Loading is raised through the dispatcher first so the parent sees the busy state
            // before rows start streaming.
            Loading = true;
            await LoadingChanged.InvokeAsync(true);
        });

        // Cancel any in-flight load.
        if (_loadDataCancellationTokenSource != null)
        {
            // The earlier load's batches check this token before landing, so a stale load cannot
            // mix its rows into the new one.
            await _loadDataCancellationTokenSource.CancelAsync();
            _loadDataCancellationTokenSource.Dispose();
        }

        var cts = new CancellationTokenSource();
        _loadDataCancellationTokenSource = cts;

        // Collects rows between flushes; it is shared with LoadRows, which adds the rest after the
        // stream ends.
        var buffer = new List<CompactMeasurement>(BatchSize);
        // Wall-clock budget per BatchSize window. Bounds UI work to a fixed rate while
        // still keeping per-row latency low on slow I/O (where the 50-item cap alone
        // would let the first batch sit partially full for a noticeable beat).
        var lastFlushAt = Stopwatch.StartNew();

        // The index map is rebuilt from scratch during this load, so ids from an earlier filter or
        // sort do not linger.
        DataTableService.IdIndexMap.Clear();

        try
        {
            await LoadRows(cts, buffer, lastFlushAt);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Cancelled load — fine, the fresher one already took over.
        }
        catch (Exception e)
        {
            RLog.Error(e, "Loading table {BundleId} failed", BundleId);
            await InvokeAsync(async () =>
            {
                Loading = false;
                await LoadingChanged.InvokeAsync(false);
                StateHasChanged();
            });
        }
    }

    private async Task LoadRows(CancellationTokenSource cts, List<CompactMeasurement> buffer,
        Stopwatch lastFlushAt)
    {
        // Enumerating the service stream off the render thread keeps the UI responsive; every list
        // change goes back through InvokeAsync.
        await Task.Run(async () =>
        {
            var first = true;

            await foreach (var measurement in DataTableService
                               .GetSortedMeasurements(_sortColumn, _sortAscending, cts.Token))
            {
                if (cts.IsCancellationRequested) break;

                // Rows without an identifier are dropped, but the flush check below still runs for
                // them, so the time budget is honoured even then.
                if (measurement.Identifier != null)
                {
                    DataTableService.IdIndexMap[measurement.Identifier] = measurement.Index;
                    DataTableService.IdNameMap[measurement.Identifier] = measurement.Name;
                    buffer.Add(measurement);
                }
        
                // Flush whichever fires first: BatchSize items or _maxUiInterval elapsed
                // since the last flush.
                if (buffer.Count >= BatchSize || lastFlushAt.Elapsed >= _maxUiInterval)
                {
                    // The batch is copied because the buffer is cleared and refilled while the
                    // dispatcher call may still be pending.
                    var batch = new List<CompactMeasurement>(buffer);
                    buffer.Clear();
                    var isFirst = first;
                    first = false;
                    lastFlushAt.Restart();

                    await InvokeAsync(() =>
                    {
                        // A load cancelled after this batch was queued must not touch the rows the
                        // newer load is filling.
                        if (cts.IsCancellationRequested) return;
                        // The old rows stay on screen until the first batch of the new load
                        // arrives, then the list is replaced instead of appended to.
                        if (isFirst) SortedMeasurements = new List<CompactMeasurement>();
                        SortedMeasurements.AddRange(batch);
                        RefreshUnpinnedRows();
                        StateHasChanged();
                    });
                }
            }

            // A cancelled load also skips the final step, so Loading stays with the newer load.
            if (cts.IsCancellationRequested) return;
        
            await InvokeAsync(async () =>
            {
                // If nothing was flushed yet, for example an empty result, the list is still
                // replaced so old rows disappear.
                if (first) SortedMeasurements = new List<CompactMeasurement>();
                SortedMeasurements.AddRange(buffer);
                RefreshUnpinnedRows();
                // Empty columns and the column layout depend on every loaded row, so they are
                // recomputed only once the stream has finished.
                RecomputeEmptyColumns();
                ApplyColumnLayout();
                Loading = false;
                await LoadingChanged.InvokeAsync(false);
                await ApplyInitialSelection();
                StateHasChanged();
            });
        });
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!_initialStart) return;
        _initialStart = false;

        // An empty or null id means no initial selection is wanted.
        _initialSelectionPending = !string.IsNullOrEmpty(InitialSelectedMeasurementId);

        _selectedIds.UnionWith(DataTableService.SelectedMeasurements);
        // The mirror is seeded before subscribing so later notifications only apply deltas to a
        // filled set.
        DataTableService.SelectedMeasurements.CollectionChanged += OnSelectionCollectionChanged;

        DataTableService.OnUseRelativeValuesChanged += _onUseRelativeValuesChanged;
        DataTableService.OnReferencesChanged += _onReferencesChanged;
        DataTableService.OnFormulaConfigChanged += _onFormulaConfigChanged;
        DataTableService.OnFiltersChanged += _onFiltersChanged;
        UseRelativeValues = DataTableService.UseRelativeValues;

        // The bundle must be set before the configuration is read, because sort, transpose and
        // columns all come from it.
        await DataTableService.SetBundle(BundleId);
        _sortColumn = DataTableService.Configuration.SortColumnId;
        _sortAscending = DataTableService.Configuration.SortAscending;
        Transposed = DataTableService.Configuration.Transposed;
        BuildColumns();
        // A saved sort on a column that exists but is no longer sortable is dropped; an id that
        // matches no column is kept.
        if (_sortColumn is not null && Columns.Any(column => column.Id == _sortColumn) && !IsColumnSortable(_sortColumn))
            _sortColumn = null;
        // Pinned rows are loaded before the data so the first RefreshUnpinnedRows can already
        // leave them out.
        await LoadPinnedMeasurements();
        await LoadData();
    }

    private void BuildColumns()
    {
        var columns = new List<ColumnDefinition>();
        var config = BridgeService?.GetConfigFor(BundleId);
        var configMetricIds = config?.MetricIds;

        var metaMetrics = DataTableService.GetMetaMetrics();
        var allMetrics = DataTableService.GetMetrics();

        // Meta metrics always come first, ahead of the measured metrics.
        foreach (var metric in metaMetrics)
        {
            columns.Add(new ColumnDefinition
            {
                Id = metric.MetricId,
                Name = MetricDisplayNames.DisplayName(metric),
                Metric = metric
            });
        }

        // With a configured metric list, only those ids are used, in that order; ids with no
        // matching metric are skipped. Without one, every metric is added.
        if (configMetricIds is not null && configMetricIds.Length > 0)
        {
            foreach (var metricId in configMetricIds)
            {
                var metric = allMetrics.FirstOrDefault(metric => metric.MetricId == metricId);

                if (metric is null)
                    continue;
                
                columns.Add(new ColumnDefinition
                {
                    Id = metric.MetricId,
                    Name = MetricDisplayNames.DisplayName(metric),
                    Metric = metric
                });
            }
        }
        else
        {
            foreach (var metric in allMetrics)
            {
                columns.Add(new ColumnDefinition
                {
                    Id = metric.MetricId,
                    Name = MetricDisplayNames.DisplayName(metric),
                    Metric = metric
                });
            }
        }

        var savedOrder = DataTableService.Configuration.ColumnOrder;
        // Columns absent from the saved order (e.g. added externally after the config was last written) sort to the end
        if (savedOrder.Count > 0)
            columns = columns.OrderBy(column =>
            {
                // OrderBy is stable, so unsaved columns keep their relative order behind the saved
                // ones, e.g. saved [C, A] and columns A, B, C give C, A, B.
                var index = savedOrder.IndexOf(column.Id);
                return index >= 0 ? index : int.MaxValue;
            }).ToList();

        // Pinning is restored by id; the layout step then moves pinned columns to the front.
        var pinned = DataTableService.Configuration.PinnedColumnIds;
        foreach (var column in columns)
            column.Pinned = pinned.Contains(column.Id);

        Columns = columns;
        ApplyColumnLayout();
    }

    public async Task RefreshAfterExternalImport()
    {
        await DataTableService.SetBundle(BundleId);
        BuildColumns();
        await LoadPinnedMeasurements();

        // After an import the rows are shown by index descending; this sort is set only on the
        // fields, not written to the configuration.
        _sortColumn = "Meta_Index";
        _sortAscending = false;

        DataTableService.ResetPagination();
        await LoadData();
    }

    private async Task OnRowClick(CompactMeasurement compactMeasurement)
    {
        SelectedMeasurement = compactMeasurement;
        await SelectedMeasurementChanged.InvokeAsync(compactMeasurement);
    }

    [Parameter] public EventCallback<CompactMeasurement> MeasurementActivated { get; set; }

    private async Task OnRowDoubleClick(CompactMeasurement measurement)
    {
        await OnRowClick(measurement);
        await MeasurementActivated.InvokeAsync(measurement);
    }

    private async Task ApplyInitialSelection()
    {
        if (!_initialSelectionPending) return;
        _initialSelectionPending = false;

        // The initial id is looked up first among loaded rows and then fetched from the service,
        // so a row outside the current page can still be selected.
        var match = PinnedMeasurements.Concat(SortedMeasurements)
            .FirstOrDefault(measurement => measurement.Identifier == InitialSelectedMeasurementId)
                    ?? await DataTableService.GetMeasurement(InitialSelectedMeasurementId);
        if (match is null) return;

        await OnRowClick(match);
        StateHasChanged();

        // This can run before the first render has imported the module, so the import is done here
        // if still missing; ??= keeps a single module instance.
        _dragModule ??= await JsRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/Zalralix/Components/DataTable/DataTable.razor.js");

        await ScrollSelectionIntoView();
    }
    
    [Parameter] public EventCallback<int> PageRequested { get; set; }
    
    private string _lastPinnedColumnId;
    private readonly Dictionary<(string, string), Func<MouseEventArgs, Task>> _cellMenuHandlers = new();
    private readonly Dictionary<string, Func<Task>> _rowClickHandlers = new();
    private readonly Dictionary<string, Func<Task>> _rowDoubleClickHandlers = new();
    private readonly Dictionary<string, Action<ChangeEventArgs>> _rowSelectHandlers = new();
    private readonly Dictionary<string, Func<Task>> _rowPinHandlers = new();
    private readonly HashSet<string> _selectedIds = new();
    private double _metricLabelWidth = 220;
    private const double TransposedColumnWidth = 150;
    public const double DefaultMetricLabelWidth = 220;
    private const double MinimumMetricLabelWidth = 120;
    private const double MaximumFittedMetricLabelWidth = 420;
    private const double MaximumMetricLabelWidth = 900;
    private string MetricLabelWidthKey => $"DataTable.MetricLabelWidth.{BundleId}";
    private bool _hiddenSubmenuOpen;

    /// <summary>
    /// Total width of the transposed table: the metric label column plus one fixed-width column per sticky and per
    /// measurement column.
    /// </summary>
    public static int TransposedTableWidth(int stickyColumns, int measurementColumns, double metricLabelWidth = DefaultMetricLabelWidth)
    {
        // Example: 3 sticky and 100 measurement columns with a 220 px label give 220 + 103 × 150 =
        // 15670 px.
        return (int) (metricLabelWidth + (stickyColumns + measurementColumns) * TransposedColumnWidth);
    }

    private string TransposedTableStyle()
    {
        if (!Transposed)
            return null;

        // Formatted with the invariant culture so the CSS numbers never pick up a locale's decimal
        // or group separator.
        return string.Create(CultureInfo.InvariantCulture,
            $"width: {TransposedTableWidth(DataTableService.AllReferences.Count + PinnedMeasurements.Count, UnpinnedRows.Count, _metricLabelWidth)}px; --metric-label-width: {(int) _metricLabelWidth}px");
    }

    private bool _metricLabelWidthKnown;

    /// <summary>
    /// The stored stretch wins; a table that was never stretched gets its label width fitted to the longest
    /// displayed metric name.
    /// </summary>
    private async Task EnsureMetricLabelWidth()
    {
        if (_metricLabelWidthKnown || !Transposed || _dragModule is null)
            return;

        // Set before the await so a render that arrives meanwhile does not start a second
        // measurement.
        _metricLabelWidthKnown = true;
        var stored = Preferences.GetDouble(MetricLabelWidthKey, 0);
        if (stored > 0)
        {
            // A stored width is clamped to 120–900 px, the same range a manual resize allows.
            _metricLabelWidth = Math.Clamp(stored, MinimumMetricLabelWidth, MaximumMetricLabelWidth);
        }
        else
        {
            await FitMetricLabelWidth(remember: false);
        }

        StateHasChanged();
    }

    private async Task FitMetricLabelWidth(bool remember)
    {
        // The JS side measures the widest metric label; a result of zero or less leaves the
        // current width unchanged.
        var fitted = await _dragModule.InvokeAsync<double>("measureMetricLabels", _tableElement);
        if (fitted <= 0)
            return;

        // Fitted widths are capped lower than manual ones: 305.2 rounds up to 306, while 500
        // becomes 420.
        _metricLabelWidth = Math.Clamp(Math.Ceiling(fitted), MinimumMetricLabelWidth, MaximumFittedMetricLabelWidth);
        // A fit the user asked for writes null under the width key rather than the fitted number.
        if (remember)
            Preferences.Set(MetricLabelWidthKey, null);
    }

    [JSInvokable]
    public Task OnMetricLabelResized(double width)
    {
        return InvokeAsync(() =>
        {
            // Example: a drag to 95.6 px rounds to 96 and is clamped up to 120, which is also the
            // value stored.
            _metricLabelWidth = Math.Clamp(Math.Round(width), MinimumMetricLabelWidth, MaximumMetricLabelWidth);
            Preferences.SetDouble(MetricLabelWidthKey, _metricLabelWidth);
            StateHasChanged();
        });
    }

    [JSInvokable]
    public Task OnMetricLabelFit()
    {
        return InvokeAsync(async () =>
        {
            await FitMetricLabelWidth(remember: true);
            StateHasChanged();
        });
    }

    private const int TransposedOverscan = 6;

    /// <summary>
    /// Transposed mode renders one column per unpinned measurement, so only the columns around the horizontal
    /// viewport are rendered; spacer cells stand in for the rest and keep the scroll width.
    /// </summary>
    private int _transposedFirst;
    private int _transposedVisible = 40;

    private (int First, int Visible, int LeadingWidth, int TrailingWidth) TransposedWindow()
    {
        var count = UnpinnedRows.Count;
        // The first column is clamped into the list, and the visible count is cut to what remains,
        // so zero rows give a window of 0 columns.
        var first = Math.Clamp(_transposedFirst, 0, Math.Max(0, count - 1));
        var visible = Math.Min(_transposedVisible, count - first);
        // Example: 100 unpinned rows, first 30, visible 40 give 4500 px of leading and 4500 px of
        // trailing spacer.
        return (first, visible, first * (int)TransposedColumnWidth, (count - first - visible) * (int)TransposedColumnWidth);
    }

    [JSInvokable]
    public async Task OnHorizontalViewportChanged(double scrollLeft, double clientWidth)
    {
        if (!Transposed) return;

        // Counts the label column, the reference columns and the pinned measurement columns that
        // sit before the scrolling ones.
        var totalColumns = 1 + DataTableService.AllReferences.Count + PinnedMeasurements.Count;
        var contentStart = _metricLabelWidth + (totalColumns - 1) * TransposedColumnWidth;
        // Example: label 220, two references and one pin start content at 670; scrolling to 3670
        // gives column 20, minus 6 of overscan gives 14.
        var first = Math.Max(0, (int)Math.Floor((scrollLeft - contentStart) / TransposedColumnWidth) - TransposedOverscan);
        // Overscan is added on both sides; a 1200 px viewport gives 8 + 12 = 20 columns.
        var visible = (int)Math.Ceiling(clientWidth / TransposedColumnWidth) + TransposedOverscan * 2;
        // Re-rendering only when the window really moves avoids one render per scroll event.
        if (first == _transposedFirst && visible == _transposedVisible) return;
        _transposedFirst = first;
        _transposedVisible = visible;
        await InvokeAsync(StateHasChanged);
    }
    
    private static ValueLookup BuildValueLookup(CompactMeasurement measurement)
    {
        // Annotated rows can carry duplicate metric ids (see CompactMeasurement.GetMetaFor); the first value wins.
        var meta = new Dictionary<string, object>(measurement.Meta.Count);
        foreach (var data in measurement.Meta)
            meta.TryAdd(data.MetricId, data.Value);

        var data2 = new Dictionary<string, object>(measurement.Data.Count);
        foreach (var data in measurement.Data)
            data2.TryAdd(data.MetricId, data.Value);

        return new ValueLookup(meta, data2);
    }

    private static string TransposedStickyStyle(int slotIndex)
    {
        // Slot 1 sits directly behind the metric label, so the offset counts the sticky columns
        // before this slot.
        return $"left: calc(var(--metric-label-width) + {slotIndex - 1} * var(--pinned-column-width))";
    }

    private string TransposedMeasurementStyle(CompactMeasurement measurement)
    {
        var pinnedIndex = PinnedRowIndex(measurement);
        if (pinnedIndex < 0)
            return null;

        // Slot numbers run past the reference columns: with two references the first pinned
        // measurement is slot 3, two pinned widths from the label.
        return TransposedStickyStyle(1 + DataTableService.AllReferences.Count + pinnedIndex);
    }

    private string TransposedMetricRowStyle(ColumnDefinition column)
    {
        if (!column.Pinned || !PinnedColumnOffsets.TryGetValue(column.Id, out var offset))
            return null;

        // The 1 skips the header row, so the first pinned metric row sticks right under it.
        return $"top: calc(var(--cell-height) * {1 + offset})";
    }

    private bool IsLastTransposedReferenceColumn(int referenceIndex)
    {
        return referenceIndex == DataTableService.AllReferences.Count - 1 && PinnedMeasurements.Count == 0;
    }

    private bool MetricLabelIsLastStickyColumn()
    {
        return DataTableService.AllReferences.Count == 0 && PinnedMeasurements.Count == 0;
    }

    private static bool IsColumnSortable(ColumnDefinition column)
    {
        // Sortable columns have a data type in the enum range from Decimal to Boolean inclusive
        // and no visual representation.
        return column.Metric.DataType is >= DataTypes.Decimal and <= DataTypes.Boolean
               && string.IsNullOrEmpty(column.Metric.VisualRepresentation);
    }

    private bool IsColumnSortable(string columnId)
    {
        if (columnId is null)
            return false;

        var column = Columns.FirstOrDefault(column => column.Id == columnId);
        return column is not null && IsColumnSortable(column);
    }

    private async Task SortByColumn(string columnId)
    {
        if (!IsColumnSortable(columnId)) return;

        // Clicking the current sort column flips its direction; a new column always starts
        // ascending.
        if (_sortColumn == columnId)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortColumn = columnId;
            _sortAscending = true;
        }

        DataTableService.Configuration.SortColumnId = _sortColumn;
        DataTableService.Configuration.SortAscending = _sortAscending;
        await DataTableService.SaveConfiguration();
        await LoadData();
    }

    private async Task SortColumn(string columnId, bool ascending)
    {
        if (!IsColumnSortable(columnId)) return;

        _sortColumn = columnId;
        _sortAscending = ascending;
        DataTableService.Configuration.SortColumnId = _sortColumn;
        DataTableService.Configuration.SortAscending = _sortAscending;
        await DataTableService.SaveConfiguration();
        await LoadData();
    }

    private async Task ToggleReference(CompactMeasurement measurement)
    {
        await DataTableService.ToggleReferenceForMeasurement(measurement);
    }

    private static string AlignClass(ColumnDefinition column)
    {
        // Numbers and the index meta column are right-aligned, all other columns left-aligned.
        return column.Metric.DataType is DataTypes.Decimal or DataTypes.Integer || column.Id == "Meta_Index"
            ? "right-text"
            : "left-text";
    }

    private async Task RemoveReferenceRow(ReferenceTolerance reference)
    {
        if (reference.Identifier is not null)
            await DataTableService.RemoveReferenceFromBundle(reference.Identifier);
    }

    private async Task ToggleReferenceActive(ReferenceTolerance reference)
    {
        if (reference.Identifier is not null)
            await DataTableService.ToggleReferenceActive(reference.Identifier);
    }

    public async Task FocusAsync()
    {
        if (_dragModule != null)
            await _dragModule.InvokeVoidAsync("focusTable", _tableElement);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _selfReference = DotNetObjectReference.Create(this);
            _dragModule ??= await JsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Zalralix/Components/DataTable/DataTable.razor.js");

            await _dragModule.InvokeVoidAsync("initColumnDrag", _tableElement, _selfReference);
            await _dragModule.InvokeVoidAsync("initKeyboard", _tableElement, _selfReference);
            await _dragModule.InvokeVoidAsync("initHorizontalViewport", _tableElement, _selfReference);
            await _dragModule.InvokeVoidAsync("initLabelResize", _tableElement, _selfReference);
            await _dragModule.InvokeVoidAsync("focusTable", _tableElement);
        }

        if (Transposed && !_metricLabelWidthKnown && VisibleColumns.Any())
            await EnsureMetricLabelWidth();
    }

    [JSInvokable]
    public async Task OnColumnDropped(string columnId, int targetIndex)
    {
        await InvokeAsync(async () =>
        {
            var dragged = Columns.FirstOrDefault(column => column.Id == columnId);
            if (dragged is null)
                return;

            // The dragged column is taken out first so the target index refers to the remaining
            // visible columns, clamped to 0..count.
            var visible = VisibleColumns.Where(column => !ReferenceEquals(column, dragged)).ToList();
            targetIndex = Math.Clamp(targetIndex, 0, visible.Count);
            var pinnedCount = visible.Count(column => column.Pinned);
            // Dropping among the pinned columns pins, dropping behind them unpins; the boundary keeps the current state.
            dragged.Pinned = targetIndex < pinnedCount || (dragged.Pinned && targetIndex == pinnedCount);
            visible.Insert(targetIndex, dragged);

            // Hidden and auto-hidden columns keep their order and go behind the visible ones in
            // the saved order.
            var remaining = Columns.Where(column => !visible.Contains(column)).ToList();
            Columns = visible.Concat(remaining).ToList();
            ApplyColumnLayout();
            await PersistColumnLayout();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Pinned columns sort to the front, keeping their relative order; the visible columns and the sticky offsets of
    /// the pinned ones follow from that.
    /// </summary>
    private void ApplyColumnLayout()
    {
        // A stable sort, so pinned and unpinned columns each keep the order they had.
        Columns = Columns.OrderBy(column => column.Pinned ? 0 : 1).ToList();
        VisibleColumns = Columns.FindAll(column => (column.Metric.DisplayMode is null or DisplayMode.Visible)
                                                   && !DataTableService.HiddenColumnIds.Contains(column.Id)
                                                   && !_emptyColumnIds.Contains(column.Id));

        PinnedColumnOffsets.Clear();
        var offset = 0;
        // Only visible pinned columns get offsets, so a hidden pinned column leaves no gap, e.g.
        // visible pinned A and B get 0 and 1.
        foreach (var column in VisibleColumns.Where(column => column.Pinned))
            PinnedColumnOffsets[column.Id] = offset++;

        _lastPinnedColumnId = VisibleColumns.LastOrDefault(column => column.Pinned)?.Id;
    }

    private async Task PersistColumnLayout()
    {
        var configuration = DataTableService.Configuration;
        configuration.ColumnOrder = Columns.Select(column => column.Id).ToList();
        configuration.PinnedColumnIds = Columns.Where(column => column.Pinned).Select(column => column.Id).ToList();
        await DataTableService.SaveConfiguration();
    }

    private string PinnedColumnStyle(ColumnDefinition column)
    {
        if (!column.Pinned || !PinnedColumnOffsets.TryGetValue(column.Id, out var offset))
            return null;

        // The offset counts the pinned columns to the left of this one, after the selection
        // checkbox column.
        return $"left: calc(var(--selection-column-width) + {offset} * var(--pinned-column-width))";
    }

    private async Task TogglePinColumn(ColumnDefinition column)
    {
        // Pinning changes auto-hide eligibility, so empty columns are recomputed before the
        // layout.
        column.Pinned = !column.Pinned;
        RecomputeEmptyColumns();
        ApplyColumnLayout();
        await PersistColumnLayout();
    }

    private async Task TogglePinRow(CompactMeasurement measurement)
    {
        if (measurement.Identifier is null)
            return;

        // The in-memory pins and the configuration list are changed together, so a reload restores
        // the same pins; new pins go to the end.
        var pinnedIds = DataTableService.Configuration.PinnedMeasurementIds;
        var existing = PinnedMeasurements.FirstOrDefault(pinned => pinned.Identifier == measurement.Identifier);
        if (existing != null)
        {
            PinnedMeasurements.Remove(existing);
            pinnedIds.Remove(measurement.Identifier);
        }
        else
        {
            PinnedMeasurements.Add(measurement);
            pinnedIds.Add(measurement.Identifier);
        }

        RefreshUnpinnedRows();
        await DataTableService.SaveConfiguration();
    }

    private async Task LoadPinnedMeasurements()
    {
        PinnedMeasurements.Clear();
        // Ids whose measurement can no longer be fetched are skipped here but stay in the
        // configuration.
        foreach (var id in DataTableService.Configuration.PinnedMeasurementIds)
        {
            var measurement = await DataTableService.GetMeasurement(id);
            if (measurement != null)
                PinnedMeasurements.Add(measurement);
        }

        RefreshUnpinnedRows();
    }

    [JSInvokable]
    public async Task OnTableKey(string key, bool ctrl, bool shift)
    {
        switch (key)
        {
            // Down and right both move forward, because the same keys serve the normal and
            // transposed layouts.
            case "ArrowDown" or "ArrowRight":
                await MoveSelection(+1);
                break;
            case "ArrowLeft" or "ArrowUp":
                await MoveSelection(-1);
                break;
            case "Home":
                await SelectAt(0);
                break;
            case "End":
                // Home and End index into SortedMeasurements, which also holds pinned rows.
                await SelectAt(SortedMeasurements.Count - 1);
                break;
            case " ":
                ToggleSelectedMeasurementChecked();
                break;
            case "Escape":
                DataTableService.ClearSelectedMeasurements();
                StateHasChanged();
                break;
            case "a" when ctrl:
                await DataTableService.SelectAllMeasurements();
                StateHasChanged();
                break;
            case "c" when ctrl && SelectedMeasurement is not null:
                // Shift adds a header line to the copied row.
                await CopyRow(SelectedMeasurement, shift);
                break;
            case "PageUp":
                // Paging is handled by the parent; this only reports the direction.
                await PageRequested.InvokeAsync(-1);
                break;
            case "PageDown":
                await PageRequested.InvokeAsync(+1);
                break;
        }
    }

    private async Task MoveSelection(int delta)
    {
        if (SortedMeasurements.Count == 0) return;

        // The current row is found by identifier, so a selection from an earlier load still
        // matches its row in the new one.
        var index = SelectedMeasurement is null
            ? -1
            : SortedMeasurements.FindIndex(m => m.Identifier == SelectedMeasurement.Identifier);

        // Without a match, forward goes to the first row and backward to the last; otherwise the
        // move is clamped, so the last row stays put on down.
        var target = index < 0
            ? (delta > 0 ? 0 : SortedMeasurements.Count - 1)
            : Math.Clamp(index + delta, 0, SortedMeasurements.Count - 1);

        await SelectAt(target);
    }

    private async Task SelectAt(int index)
    {
        if (index < 0 || index >= SortedMeasurements.Count) return;

        await OnRowClick(SortedMeasurements[index]);
        StateHasChanged();
        await ScrollSelectionIntoView();
    }

    private async Task ScrollSelectionIntoView()
    {
        if (_dragModule is null) return;

        // Index among unpinned rows; a pinned or absent selection gives -1.
        var rowIndex = SelectedMeasurement is null
            ? -1
            : UnpinnedRows.FindIndex(m => m.Identifier == SelectedMeasurement.Identifier);

        // The rows move down by the header, the optional reference rows, and any pinned rows sitting above them.
        var headerCount = 1 + DataTableService.AllReferences.Count + PinnedMeasurements.Count;

        await _dragModule.InvokeVoidAsync("scrollToSelectedRow", _tableElement, rowIndex, headerCount);
    }

    private void ToggleSelectedMeasurementChecked()
    {
        var id = SelectedMeasurement?.Identifier;
        if (id is null) return;

        // Remove returns false when the id was not selected, in which case it is added instead.
        if (!DataTableService.SelectedMeasurements.Remove(id))
            DataTableService.SelectedMeasurements.Add(id);

        StateHasChanged();
    }

    public void Dispose()
    {
        // Each event unsubscribed below uses the same delegate instance that was subscribed.
        _loadDataCancellationTokenSource?.Dispose();
        _selfReference?.Dispose();
        DisposeDragModule();
        DataTableService.SelectedMeasurements.CollectionChanged -= OnSelectionCollectionChanged;
        DataTableService.OnUseRelativeValuesChanged -= _onUseRelativeValuesChanged;
        DataTableService.OnReferencesChanged -= _onReferencesChanged;
        DataTableService.OnFormulaConfigChanged -= _onFormulaConfigChanged;
        DataTableService.OnFiltersChanged -= _onFiltersChanged;
        BridgeService?.UnregisterMeasurementBundle(BundleId);
    }

    /// <summary>
    /// Takes the module out of use synchronously and tears it down in the background, since Dispose cannot await
    /// the JS interop calls.
    /// </summary>
    private void DisposeDragModule()
    {
        // The field is cleared before teardown so no later call reaches a module that is being
        // disposed.
        var module = _dragModule;
        _dragModule = null;
        if (module is null)
            return;

        var table = _tableElement;
        // Fire-and-forget because Dispose is synchronous; the module and table element are
        // captured since the component's fields may not outlive it.
        _ = Task.Run(async () =>
        {
            try
            {
                await module.InvokeVoidAsync("disposeHorizontalViewport", table);
            }
            catch (Exception)
            {
                // Best effort: the table may already be gone.
            }

            try
            {
                await module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // The runtime is already gone, the module with it.
            }
        });
    }

    private void SelectMeasurement(CompactMeasurement measurement, ChangeEventArgs args)
    {
        try
        {
            // Rows without an identifier cannot be selected.
            if (string.IsNullOrEmpty(measurement.Identifier)) return;

            // Only a checked value of boolean true adds; any other value removes.
            if (args.Value is true)
                DataTableService.SelectedMeasurements.Add(measurement.Identifier);
            else
                DataTableService.SelectedMeasurements.Remove(measurement.Identifier);
        }
        catch (Exception e)
        {
            RLog.Error(e, "Error while selecting measurement");
        }
    }

    private bool AllMeasurementsSelected()
    {
        // Stays false when there are no rows, so an empty table returns false.
        bool anySelected = false;

        // Without any rows, the header checkbox must not claim "all selected".
        foreach (var displayMeasurement in DisplayMeasurements)
        {
            anySelected = true;
            if (!IsSelected(displayMeasurement)) 
                return false;
        }

        return anySelected;
    }

    public string ColumnDisplayName(ColumnDefinition column)
    {
        return column.Id.StartsWith("Meta_")
            ? MetricDisplayNames.MetaDisplayName(column.Metric, L)
            : column.Name;
    }

    private static object CellValue(CompactMeasurement item, ColumnDefinition column)
    {
        // The lookup is built once per row instance, so a cell read is a dictionary lookup instead
        // of a scan of the row's values.
        var lookup = ValueLookups.GetValue(item, BuildValueLookup);
        // Meta_ ids read from the row's meta values, all others from its data values; a missing id
        // gives null.
        return column.Id.StartsWith("Meta_")
            ? lookup.Meta.GetValueOrDefault(column.Id)
            : lookup.Data.GetValueOrDefault(column.Id);
    }

    private async Task ToggleSelectAll(ChangeEventArgs args)
    {
        // Only a true value selects all; unchecking clears the selection.
        if (args.Value is true)
            await DataTableService.SelectAllMeasurements();
        else
            DataTableService.ClearSelectedMeasurements();

        StateHasChanged();
    }

    public async Task ToggleTranspose()
    {
        Transposed = !Transposed;
        DataTableService.Configuration.Transposed = Transposed;
        await DataTableService.SaveConfiguration();
        StateHasChanged();

        // The JS side recomputes the visible window after switching into the transposed layout.
        if (Transposed && _dragModule is not null)
        {
            await _dragModule.InvokeVoidAsync("refreshHorizontalViewport", _tableElement);
        }
    }

    private Task HandleUseRelativeValuesChanged()
    {
        UseRelativeValues = DataTableService.UseRelativeValues;
        return InvokeAsync(StateHasChanged);
    }

    private Task HandleReferencesChanged()
    {
        return InvokeAsync(StateHasChanged);
    }

    private async Task CopyValue(object value, Metric metric)
    {
        // A null value copies an empty string.
        await ClipboardService.SetTextAsync(value?.ToString(metric, RegionalFormat.Culture) ?? "");
    }

    private async Task CopyRow(CompactMeasurement item, bool addHeader)
    {
        // The copy follows the visible columns in screen order, with the same display names as the
        // header.
        var cells = VisibleColumns
            .Select(column => (ColumnDisplayName(column), column.Metric, CellValue(item, column)))
            .ToList();

        await ClipboardService.SetTextAsync(ClipboardText.Row(cells, addHeader, RegionalFormat.Culture));
    }

    /// <summary>
    /// Opens the shared context menu for a measurement cell, remembering the cell it was opened on.
    /// </summary>
    private async Task OpenCellMenu(MouseEventArgs e, CompactMeasurement item, ColumnDefinition column, object value)
    {
        // Fields from the previous menu are cleared or replaced so the shared menu shows only this
        // cell's actions.
        _contextKind = ContextMenuKind.Cell;
        _contextItem = item;
        _contextColumn = column;
        _contextValue = value;
        _contextReference = null;
        _contextRowPinned = IsPinnedRow(item);
        await OpenSharedMenu(e);
    }

    private async Task OpenReferenceMenu(MouseEventArgs e, ReferenceTolerance reference)
    {
        _contextKind = ContextMenuKind.Reference;
        _contextReference = reference;
        _contextItem = null;
        _contextColumn = null;
        await OpenSharedMenu(e);
    }

    private async Task OpenHeaderMenu(MouseEventArgs e, ColumnDefinition column)
    {
        _contextKind = ContextMenuKind.Header;
        _contextColumn = column;
        _contextItem = null;
        _contextReference = null;
        // Each header menu starts with the hidden-columns submenu closed.
        _hiddenSubmenuOpen = false;
        await OpenSharedMenu(e);
    }

    private async Task OpenSharedMenu(MouseEventArgs e)
    {
        if (_sharedMenu is not null)
            await _sharedMenu.OpenAt(e.ClientX, e.ClientY);
    }

    private async Task OpenColumnFilter(MouseEventArgs e, ColumnDefinition column)
    {
        _filterColumn = column;
        // The filter column is rendered before the menu opens, so it opens with the right column.
        await InvokeAsync(StateHasChanged);
        if (_filterMenu is not null)
            await _filterMenu.OpenAt(e.ClientX, e.ClientY);
    }

    private async Task CloseColumnFilter()
    {
        if (_filterMenu is not null)
            await _filterMenu.Close();
    }

    private async Task OpenAssignCategories(CompactMeasurement item)
    {
        if (item.Identifier is null || DataTableService.Bundle == null)
            return;

        // A right click on a selected row applies to the whole selection, otherwise just to that row.
        IReadOnlyCollection<string> measurementIds = DataTableService.SelectedMeasurements.Contains(item.Identifier)
            ? DataTableService.SelectedMeasurements.ToList()
            : new List<string> { item.Identifier };

        await CorDialog.Open<AssignCategoriesDialog>(dialog =>
        {
            dialog.Bundle = DataTableService.Bundle;
            dialog.MeasurementIds = measurementIds;
        });
    }

    public IReadOnlyList<ColumnDefinition> ChooserColumns =>
        Columns.FindAll(column => column.Metric.DisplayMode is null or DisplayMode.Visible);

    public bool IsColumnVisible(string columnId) => !DataTableService.HiddenColumnIds.Contains(columnId);

    /// <summary>
    /// Counts manually hidden and auto-hidden columns together.
    /// </summary>
    public int HiddenColumnCount => HiddenTableColumns().Count + _emptyColumnIds.Count;

    public async Task SetColumnVisible(string columnId, bool visible)
    {
        if (visible)
            await DataTableService.ShowColumn(columnId);
        else
            await DataTableService.HideColumn(columnId);
        // Hiding or showing a column changes which columns qualify for auto-hiding.
        RecomputeEmptyColumns();
        ApplyColumnLayout();
        StateHasChanged();
    }

    private async Task HideContextColumn()
    {
        if (_contextColumn is null)
            return;

        await SetColumnVisible(_contextColumn.Id, false);
    }

    private async Task ShowHiddenColumn(string columnId)
    {
        await SetColumnVisible(columnId, true);
    }
    
    /// Manually hidden columns offered in the header menu; only normally displayed metrics count.
    private List<ColumnDefinition> HiddenTableColumns() =>
        Columns.FindAll(column => column.Metric.DisplayMode is null or DisplayMode.Visible
                                  && DataTableService.HiddenColumnIds.Contains(column.Id));

    /// Toggles auto-hiding measurement columns that have no value in any loaded measurement; the setting is stored in
    /// the bundle's configuration.
    public bool HideEmptyColumns => DataTableService.Configuration.HideEmptyColumns;

    public bool IsColumnAutoHidden(string columnId) => _emptyColumnIds.Contains(columnId);

    public async Task SetHideEmptyColumns(bool hide)
    {
        // The flag is saved before recomputing, since RecomputeEmptyColumns reads it from the
        // configuration.
        DataTableService.Configuration.HideEmptyColumns = hide;
        await DataTableService.SaveConfiguration();
        RecomputeEmptyColumns();
        ApplyColumnLayout();
        StateHasChanged();
    }

    /// A column qualifies for auto-hide when it's not pinned, not bundle metadata, not explicitly hidden and not a
    /// category column.
    private bool IsAutoHideable(ColumnDefinition column) =>
        !column.Pinned
        && !column.Id.StartsWith("Meta_", StringComparison.Ordinal)
        && !DataTableService.HiddenColumnIds.Contains(column.Id)
        && DataTableService.GetCategoryForColumn(column.Id) is null;

    /// Looks at the measurements loaded so far.
    private void RecomputeEmptyColumns()
    {
        _emptyColumnIds.Clear();
        // Turning the option off leaves the set empty, which shows every column again.
        if (!HideEmptyColumns)
            return;

        // With no rows nothing is hidden, so a table that is still loading or empty keeps its
        // columns.
        var measurements = DisplayMeasurements.ToList();
        if (measurements.Count == 0)
            return;

        // Reference rows carry the reference values in those columns, so a column only counts as empty if the references are empty there too.
        foreach (var column in Columns.Where(IsAutoHideable))
        {
            // With no references All is true, so only the rows decide; pinned rows count among the
            // rows.
            var referencesEmpty = DataTableService.AllReferences.All(reference => IsEmptyCellValue(GetReferenceRowValue(reference, column.Id)));
            if (referencesEmpty && measurements.All(row => IsEmptyCellValue(CellValue(row, column))))
                _emptyColumnIds.Add(column.Id);
        }
    }

    private static bool IsEmptyCellValue(object value)
    {
        // Whitespace-only text counts as empty; zero and false are values.
        return value is null || (value is string text && string.IsNullOrWhiteSpace(text));
    }

    private object GetReferenceRowValue(ReferenceTolerance reference, string columnId)
    {
        // A reference without an entry for this column counts as empty.
        if (!reference.Values.TryGetValue(columnId, out var tolerance))
            return null;

        return tolerance.Value;
    }

    private object GetReferenceValue(string columnId)
    {
        return DataTableService.GetReferenceValueForMetric(columnId);
    }

    private bool HasActiveReference()
    {
        return DataTableService.ActiveReferences.Count > 0;
    }

    private ComparisonResult GetComparisonResult(object componentValue, string columnId)
    {
        // Only a numeric reference value can be compared; anything else gives Unknown.
        if (GetReferenceValue(columnId) is not double referenceValue)
            return ComparisonResult.Unknown;

        var value = NumericConversion.ToNullableDouble(componentValue);
        if (value is null)
            return ComparisonResult.Unknown;

        // Values within 0.001 count as equal: a reference of 10 and a value of 10.0005 give Equal,
        // while 9.9 gives Less.
        if (Math.Abs(referenceValue - value.Value) < 0.001)
            return ComparisonResult.Equal;

        return value.Value < referenceValue ? ComparisonResult.Less : ComparisonResult.Greater;
    }

    private string GetAcceptanceClass(object componentValue, string columnId)
    {
        return DataTableService.GetAcceptanceClass(componentValue, columnId);
    }
}
