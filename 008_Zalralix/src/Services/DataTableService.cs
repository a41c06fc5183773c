using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using AutomaticInterface;
using Zalralix.Helpers;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.Vault.Formulas;
using Schema;

namespace Zalralix.Services;

[GenerateAutomaticInterface]
public class DataTableService : IDataTableService, IDisposable
{
    public event Action? OnUseRelativeValuesChanged;
    public event Action? OnReferencesChanged;
    public event Action? OnFormulaConfigChanged;
    private IMeasurementService _measurementService;
    private IComparisonService _comparisonService;
    private ITableConfigurationService _tableConfigurationService;
    private IFormulaService _formulaService;
    private IFormulaContextService _formulaContextService;
    private IPredictionService _predictionService;
    private ITopographyAnalysisService _topographyAnalysisService;
    private ICategoryService _categoryService;

    // Default tolerance thresholds for pinned references
    private const double DefaultWarningThreshold = 1.0;
    private const double DefaultErrorThreshold = 2.0;
    private bool _isSubscribedToReferenceChanges;
    /// <summary>
    /// The cache is weakly keyed by measurement instance, so entries go away along with their
    /// measurements. A freshly loaded copy of the same measurement gets evaluated again.
    /// </summary>
    private readonly ConditionalWeakTable<CompactMeasurement, FormulaRowEvaluation> _rowEvaluations = new();

    // Reference / Comparison fields
    private HashSet<string> _activeReferenceIds = [];
    private bool _useRelativeValues;
    private HashSet<string> _hiddenColumnIds = [];
    private readonly Dictionary<string, ToleranceValue?> _combinedTolerances = [];

    public DataTableService(IMeasurementService measurementService, IComparisonService comparisonService,
        ITableConfigurationService tableConfigurationService, IFormulaService formulaService,
        IFormulaContextService formulaContextService, IPredictionService predictionService,
        ITopographyAnalysisService topographyAnalysisService, ICategoryService categoryService)
    {
        _measurementService = measurementService;
        _comparisonService = comparisonService;
        _tableConfigurationService = tableConfigurationService;
        _formulaService = formulaService;
        _formulaContextService = formulaContextService;
        _predictionService = predictionService;
        _topographyAnalysisService = topographyAnalysisService;
        _categoryService = categoryService;
        SelectedMeasurements = [];
        IdIndexMap = [];
        IdNameMap = [];
    }

    public MeasurementBundle? Bundle { get; private set; }
    public ObservableCollection<string> SelectedMeasurements { get; set; } = null!;
    public Dictionary<string, int> IdIndexMap { get; set; } = null!;
    public Dictionary<string, string> IdNameMap { get; set; } = null!;

    // ---- Pinned References (Cross-bundle tolerances) ----
    public List<ReferenceTolerance>? ActiveReferences { get; set; }
    public List<ReferenceTolerance>? AllReferences { get; set; }

    public bool IsReferenceActive(string referenceId) => referenceId is not null && _activeReferenceIds.Contains(referenceId);

    public IComparisonService ComparisonService => _comparisonService;

    public bool UseRelativeValues
    {
        get => _useRelativeValues;
        set
        {
            if (_useRelativeValues != value)
            {
                _useRelativeValues = value;
                OnUseRelativeValuesChanged?.Invoke();
            }
        }
    }

    public int Limit { get; private set; }
    public int Skip { get; private set; }

    /// <summary>
    /// Sets the page size, clamped to the supported range (1–10000).
    /// Resets the skip offset to 0 when the value actually changes.
    /// </summary>
    public bool SetPageSize(int pageSize)
    {
        // Example: 0 becomes 1 and 20000 becomes 10000. An unchanged size returns false and keeps
        // the current offset.
        var clamped = Math.Clamp(pageSize, 1, 10000);
        if (clamped == Limit) return false;
        Limit = clamped;
        Skip = 0;
        return true;
    }

    public DataTableConfiguration Configuration { get; private set; } = null!;

    public IReadOnlySet<string> HiddenColumnIds => _hiddenColumnIds;

    public async Task SetBundle(string bundleId)
    {
        Bundle = await _measurementService.GetMeasurementBundle(bundleId);
        var configuration = await _tableConfigurationService.GetConfiguration(bundleId);
        Configuration = configuration ?? new DataTableConfiguration();

        var hidden = await _tableConfigurationService.GetHiddenColumnIds();
        _hiddenColumnIds = hidden.ToHashSet();

        // SetBundle runs again on every reload. This flag makes sure handlers are attached only
        // once, so each event is not handled several times.
        if (!_isSubscribedToReferenceChanges)
        {
            ComparisonService.OnReferencesChanged += HandleComparisonServiceReferencesChanged;
            _formulaService.OnFormulasChanged += HandleFormulasChanged;
            _predictionService.OnPredictionModelsChanged += HandleFormulasChanged;
            // Surgical refresh once predictions finish: formula columns depending on
            // predictions and prediction-sourced cell colors re-evaluate.
            _predictionService.OnPredictionResultsComputed += HandlePredictionResultsComputed;
            _topographyAnalysisService.OnTopographyResultsComputed += HandleTopographyResultsComputed;
            _categoryService.OnCategoriesChanged += HandleCategoriesChanged;
            _categoryService.OnAssignmentsChanged += HandleAssignmentsChanged;
            _isSubscribedToReferenceChanges = true;
        }

        // The comparison config, formula config and categories are loaded after Bundle is
        // assigned, because each of them reads the new Bundle.
        await LoadComparisonConfig();
        await LoadFormulaConfig();
        await LoadCategories();
    }

    void IDisposable.Dispose()
    {
        if (!_isSubscribedToReferenceChanges)
            return;

        ComparisonService.OnReferencesChanged -= HandleComparisonServiceReferencesChanged;
        _formulaService.OnFormulasChanged -= HandleFormulasChanged;
        _predictionService.OnPredictionModelsChanged -= HandleFormulasChanged;
        _predictionService.OnPredictionResultsComputed -= HandlePredictionResultsComputed;
        _topographyAnalysisService.OnTopographyResultsComputed -= HandleTopographyResultsComputed;
        _categoryService.OnCategoriesChanged -= HandleCategoriesChanged;
        _categoryService.OnAssignmentsChanged -= HandleAssignmentsChanged;
        _isSubscribedToReferenceChanges = false;
    }

    // ---- Formulas ----

    /// <summary>
    /// The compiled formula bundle for the current bundle, or null when there is no bundle.
    /// </summary>
    public FormulaBundleContext? FormulaContext { get; private set; }

    /// <summary>
    /// The active prediction models for the current bundle; empty when there is no bundle.
    /// </summary>
    public List<PredictionModel>? ActivePredictionModels { get; private set; }

    /// <summary>
    /// Loads the formula context and the active prediction models for the current bundle and
    /// clears the cached row evaluations.
    /// </summary>
    public async Task LoadFormulaConfig()
    {
        FormulaContext = Bundle is null
            ? null
            : await _formulaContextService.GetContextForBundle(Bundle);
        ActivePredictionModels = Bundle is null
            ? []
            : await _predictionService.GetActiveModelsForBundle(Bundle);
        // Cached row evaluations belong to the previous formula context. Clearing them forces
        // re-evaluation against the new one.
        _rowEvaluations.Clear();
    }

    /// <summary>
    /// Formulas or prediction models changed: refresh the context and re-render the grid.
    /// </summary>
    private void HandleFormulasChanged()
    {
        // Fire-and-forget: the reload is not awaited, so any exception from it goes unobserved.
        _ = ReloadBundle();
    }

    /// <summary>
    /// Prediction results were stored: columns for formulas depending on predictions and
    /// prediction-sourced cell colors must re-evaluate with the fresh numeric values.
    /// </summary>
    private void HandlePredictionResultsComputed()
    {
        // Only listeners are notified here; the bundle is not reloaded and the evaluation cache is
        // not cleared. Cells re-render using whatever the cached evaluations and the measurements
        // already hold.
        OnFormulaConfigChanged?.Invoke();
    }

    /// <summary>
    /// Topography results were stored: formula columns computed from gloss statistics must
    /// re-evaluate with the fresh numeric values.
    /// </summary>
    private void HandleTopographyResultsComputed()
    {
        _ = ReloadBundle();
    }

    /// <summary>
    /// Reloads the current bundle, refreshes all derived state and notifies listeners of the
    /// formula configuration.
    /// </summary>
    public async Task ReloadBundle()
    {
        if (Bundle?.Identifier is null)
            return;

        // SetBundle fetches the bundle again and re-runs every loader. Handlers routed through
        // here therefore cause a full refresh.
        await SetBundle(Bundle.Identifier);
        OnFormulaConfigChanged?.Invoke();
    }

    /// <summary>
    /// Returns the cached formula evaluation of a measurement's row, or null when there is no
    /// formula context. Callers must not mutate it.
    /// </summary>
    private FormulaRowEvaluation? GetRowEvaluation(CompactMeasurement measurement)
    {
        if (FormulaContext is null)
            return null;

        // One measurement is evaluated once per context and the result is shared across all its
        // cells. That is why callers must not mutate the returned object.
        if (_rowEvaluations.TryGetValue(measurement, out var cached))
            return cached;

        var row = FormulaContext.EvaluateRow(measurement);
        // Add throws if the key is already present. The TryGetValue check just above avoids that
        // in sequential use.
        _rowEvaluations.Add(measurement, row);
        return row;
    }

    /// <summary>
    /// The evaluation state of a formula column cell without a value, or null when the cell
    /// should be rendered normally (not a formula column, or a value is present).
    /// </summary>
    public FormulaCellResult? GetFormulaCellState(
        CompactMeasurement measurement,
        string columnId) =>
        !FormulaMetrics.IsFormulaMetricId(columnId)
            ? null
            : GetRowEvaluation(measurement)?.Results.GetValueOrDefault(columnId) is { HasValue: false } result
                ? result
                : null;

    public PredictionCellState? GetPredictionCellState(CompactMeasurement measurement, string columnId)
    {
        var modelId = PredictionMetrics.GetModelId(columnId);
        if (modelId is null)
            return null;

        // Expects ActivePredictionModels to be set, which happens in LoadFormulaConfig. Before
        // that first load it is still null.
        var model = ActivePredictionModels.FirstOrDefault(candidate => candidate.Identifier == modelId);
        if (model is null)
            return null;

        // If the source image or heightmap plot data is present, inference is still pending.
        // Otherwise the model's input is missing for this row.
        return PredictionMetrics.FindImage(measurement, model.ImageSourceId) is not null
               || HeightmapPredictionSource.CarriesPlotData(measurement, model.ImageSourceId)
            ? PredictionCellState.Pending
            : PredictionCellState.NoImage;
    }

    public string DescribeMissingReferences(IReadOnlyList<string> missingReferences)
    {
        var readable = missingReferences.Select(ResolveReferenceName);
        return string.Join(", ", readable);
    }

    /// <summary>
    /// Resolves a metric reference to its display name for user-facing messages, falling back
    /// to the reference itself when no metric of the bundle matches.
    /// </summary>
    private string ResolveReferenceName(string reference) =>
        Bundle?.Metrics.Concat(Bundle.Meta).FirstOrDefault(metric => metric.MetricId == reference) is { } metric
            ? MetricDisplayNames.DisplayName(metric)
            : reference;

    /// <summary>
    /// Returns a hex color (e.g. "#FFFFC0CB") if a row formula should color this cell,
    /// or null if the cell should keep its default appearance.
    /// </summary>
    public string? GetCellColor(CompactMeasurement measurement, string columnId)
    {
        if (FormulaContext is null)
            return null;

        var row = GetRowEvaluation(measurement);
        if (row is null)
            return null;

        // Formula cell: the cell's own color is driven by the cell formula result,
        // not by row rules.
        if (FormulaMetrics.IsFormulaMetricId(columnId))
        {
            var column = FormulaContext.Set.Columns.FirstOrDefault(candidate => candidate.Column.MetricId == columnId);
            if (column is not null && row.ResolveColor(column) is { } cellColor)
                return cellColor;
        }

        // Row-rule coloring (skip the call entirely in the common no-rules case).
        return FormulaContext.HasRowRules ? FormulaContext.ResolveRowColor(row!, columnId) : null;
    }

    public async Task SaveConfiguration()
    {
        var bundleId = Bundle?.Identifier;

        if (bundleId is not null)
        {
            await _tableConfigurationService.SaveConfiguration(bundleId, Configuration);
        }
    }

    public event Action? OnHiddenColumnsChanged;

    public async Task HideColumn(string columnId)
    {
        if (_hiddenColumnIds.Add(columnId))
        {
            await _tableConfigurationService.SaveHiddenColumnIds(_hiddenColumnIds.ToList());
            OnHiddenColumnsChanged?.Invoke();
        }
    }

    public async Task ShowColumn(string columnId)
    {
        if (_hiddenColumnIds.Remove(columnId))
        {
            await _tableConfigurationService.SaveHiddenColumnIds(_hiddenColumnIds.ToList());
            OnHiddenColumnsChanged?.Invoke();
        }
    }

    /// <summary>The reference a row is read against: the first active one.</summary>
    public ReferenceTolerance? ComparedReference(CompactMeasurement row) => ActiveReferences?.FirstOrDefault();

    /// <summary>The reference's measurement as the table holds it; the table holds no rows, so callers read it from the store.</summary>
    public CompactMeasurement? ReferenceMeasurement(ReferenceTolerance reference) => null;

    public async Task<CompactMeasurement?> GetMeasurement(string measurementId)
    {
        if (Bundle?.Identifier is null)
            return null;

        return await _measurementService.GetCompactMeasurement(Bundle.Identifier, measurementId);
    }

    // ---- Pinned Reference Methods ----

    public async Task LoadComparisonConfig()
    {
        if (Bundle?.Identifier is null)
            return;

        var bundleId = Bundle.Identifier;

        var storedReferences = await _comparisonService.GetStoredReferencesForBundle(bundleId);
        // Only stored entries flagged active count. The resolved references are then filtered
        // against those ids, so a stored id without a matching reference is dropped.
        _activeReferenceIds = storedReferences.Where(entry => entry.IsActive).Select(entry => entry.ToleranceId).ToHashSet();
        AllReferences = await _comparisonService.GetReferencesForBundle(bundleId);
        ActiveReferences = AllReferences
            .Where(reference => reference.Identifier is not null && _activeReferenceIds.Contains(reference.Identifier))
            .ToList();
        // Combined tolerances depend on ActiveReferences. They are cleared here so they are
        // computed again from the fresh set.
        _combinedTolerances.Clear();
        OnReferencesChanged?.Invoke();
    }

    /// <summary>
    /// Gets the combined reference value for a metric across all active pinned references.
    /// The first active reference carrying the metric supplies the value.
    /// </summary>
    public double? GetReferenceValueForMetric(string metricId)
    {
        var toleranceValue = CombineTolerances(metricId);
        return toleranceValue?.Value;
    }

    /// <summary>
    /// Gets the combined warning and error bounds for a metric, or null when no active
    /// reference carries the metric.
    /// </summary>
    public (double WarnLower, double WarnUpper, double ErrLower, double ErrUpper)? GetToleranceForMetric(string metricId)
    {
        var toleranceValue = CombineTolerances(metricId);
        return toleranceValue is not null
            ? (toleranceValue.WarningLower, toleranceValue.WarningUpper, toleranceValue.ErrorLower, toleranceValue.ErrorUpper)
            : null;
    }

    /// <summary>
    /// Results are memoised per metric id, including a null result for metrics no active reference
    /// carries, so a miss is computed only once. LoadComparisonConfig clears this cache; any other
    /// change to ActiveReferences leaves stale entries behind.
    /// </summary>
    private ToleranceValue? CombineTolerances(string metricId)
    {
        if (_combinedTolerances.TryGetValue(metricId, out var existing))
            return existing;

        _combinedTolerances[metricId] = ComputeCombinedTolerance(metricId);
        return _combinedTolerances[metricId];
    }

    /// <summary>
    /// Creates a combined ToleranceValue from all active references for a specific metric.
    /// The first reference carrying the metric supplies the value; the bounds are the tightest
    /// of all references' bounds, expressed relative to that value and never negative.
    /// Error bounds are kept at least as wide as the warning bounds.
    ///
    /// Note: "tighter" means the smaller allowed deviation, which is more restrictive and more conservative.
    /// </summary>
    private ToleranceValue? ComputeCombinedTolerance(string metricId)
    {
        ToleranceValue? baseTolerance = null;
        // Tighter = smaller deviation allowed. With only one reference, the tolerance
        // shape is inherited entirely from it.
        var warningLower = 0.0;
        var warningUpper = 0.0;
        var errorLower = 0.0;
        var errorUpper = 0.0;

        // Shift each further reference's bounds onto the first reference's value and keep
        // the tightest bounds.
        foreach (var reference in ActiveReferences!)
        {
            if (!reference.Values.TryGetValue(metricId, out var refValue))
                continue;

            if (baseTolerance is null)
            {
                // The first active reference that carries the metric fixes the base value, so the
                // order of ActiveReferences decides which value is reported.
                baseTolerance = refValue;
                warningLower = refValue.WarningLower;
                warningUpper = refValue.WarningUpper;
                errorLower = refValue.ErrorLower;
                errorUpper = refValue.ErrorUpper;
            }
            else
            {
                // Bounds are offsets from a value. A reference whose value sits higher by
                // difference covers less room below the base value and more above it, so its lower
                // bound shrinks and its upper bound grows. Example: base value 10 with warning ±1,
                // second value 10.5 with warning ±1, difference 0.5, lower becomes min(1, 1 - 0.5)
                // = 0.5 and upper becomes min(1, 1 + 0.5) = 1.
                var difference = refValue.Value - baseTolerance.Value;

                // Keep the smaller allowed deviation, never below zero
                warningLower = Math.Max(0, Math.Min(warningLower, refValue.WarningLower - difference));
                warningUpper = Math.Max(0, Math.Min(warningUpper, refValue.WarningUpper + difference));
                errorLower = Math.Max(0, Math.Min(errorLower, refValue.ErrorLower - difference));
                errorUpper = Math.Max(0, Math.Min(errorUpper, refValue.ErrorUpper + difference));
            }
        }

        if (baseTolerance is null)
            return null;

        return new ToleranceValue
        {
            Value = baseTolerance.Value,
            WarningLower = warningLower,
            WarningUpper = warningUpper,
            ErrorLower = Math.Max(errorLower, warningLower),
            ErrorUpper = Math.Max(errorUpper, warningUpper),
        };
    }

    public string GetAcceptanceClass(object? componentValue, string metricId)
    {
        // Returns an empty class when there are no active references or the value does not convert
        // to a number. ActiveReferences has to be non-null at this point, which holds only after
        // LoadComparisonConfig has run with a bundle.
        if (ActiveReferences.Count == 0 || componentValue.ToNullableDouble() is not { } actualValue)
            return "";

        // Severity only ever increases, and the comparison with worst keeps the maximum. With no
        // active reference carrying the metric, the value stays 0, which maps to an empty class.
        var worst = 0; // 0=none, 1=acceptable, 2=warning, 3=error
        foreach (var reference in ActiveReferences)
        {
            if (!reference.Values.TryGetValue(metricId, out var expectedTolerance))
                continue;

            var expectedValue = expectedTolerance.Value;

            // Each reference is graded against its own tolerance, not the combined one from
            // ComputeCombinedTolerance. Results only keep the worst severity, so a single failing
            // reference makes the cell "error". Example: value 10, actual 11.5, warning ±1 and
            // error ±2 gives 2, which maps to "warning".
            var severity = actualValue >= expectedValue - expectedTolerance.WarningLower && actualValue <= expectedValue + expectedTolerance.WarningUpper
                ? 1
                : actualValue >= expectedValue - expectedTolerance.ErrorLower && actualValue <= expectedValue + expectedTolerance.ErrorUpper
                    ? 2
                    : 3;
            if (severity > worst)
                worst = severity;
        }

        return worst switch
        {
            1 => "acceptable",
            2 => "warning",
            3 => "error",
            _ => ""
        };
    }

    public bool IsMeasurementReferenced(string? measurementId)
    {
        if (measurementId is null)
            return false;
        return ActiveReferences!.Any(reference => reference.MeasurementId == measurementId);
    }

    /// <summary>
    /// Toggles a reference tolerance for a measurement.
    /// Finds the existing reference by measurement ID, or creates a new one if none exists.
    /// </summary>
    public async Task ToggleReferenceForMeasurement(CompactMeasurement measurement)
    {
        if (Bundle?.Identifier is null || measurement.Identifier is null)
            return;

        var bundleId = Bundle.Identifier;
        var references = await _comparisonService.GetReferencesForBundle(bundleId);
        // A measurement is matched to a reference by MeasurementId across all of the bundle's
        // references, whether active or not. An existing one is toggled instead of being
        // duplicated.
        var existingRef = references.FirstOrDefault(reference => reference.MeasurementId == measurement.Identifier);
        var storedReferences = await _comparisonService.GetStoredReferencesForBundle(bundleId);

        if (existingRef?.Identifier is not null)
        {
            var stored = storedReferences.FirstOrDefault(reference => reference.ToleranceId == existingRef.Identifier);
            if (stored is not null)
            {
                stored.IsActive = !stored.IsActive;
            }
            else
            {
                // The reference exists but has no stored entry for this bundle. Adding one as
                // active acts as the first toggle.
                storedReferences.Add(new StoredReferenceTolerance
                {
                    ToleranceId = existingRef.Identifier,
                    IsActive = true
                });
            }
        }
        else
        {
            var reference = new ReferenceTolerance
            {
                MeasurementId = measurement.Identifier,
                Name = $"Measurement #{measurement.Index}",
                IsManual = false
            };

            var numericMetricIds = Bundle.Metrics
                .Where(metric => metric.DataType == DataTypes.Decimal)
                .Select(metric => metric.MetricId)
                .ToHashSet();

            // Only metrics declared numeric that have a value convertible to double get a default
            // ±1 warning and ±2 error band around the measured value.
            foreach (var componentData in measurement.Data)
            {
                if (!numericMetricIds.Contains(componentData.MetricId))
                    continue;

                if (componentData.Value.ToNullableDouble() is { } numericValue)
                {
                    reference.Values[componentData.MetricId] = new ToleranceValue
                    {
                        WarningLower = DefaultWarningThreshold,
                        WarningUpper = DefaultWarningThreshold,
                        ErrorLower = DefaultErrorThreshold,
                        ErrorUpper = DefaultErrorThreshold,
                        Value = numericValue,
                    };
                }
            }

            var createdReference = await _comparisonService.CreateReference(reference);
            // If creation produces no identifier, nothing is stored and the config is not
            // reloaded.
            if (createdReference.Identifier is null)
                return;

            // The new reference is inserted at the front, ahead of existing entries.
            storedReferences.Insert(0, new StoredReferenceTolerance
            {
                ToleranceId = createdReference.Identifier,
                IsActive = true
            });
        }

        // The stored list is written back as a whole and then reloaded, so ActiveReferences and
        // the tolerance cache reflect it.
        await _comparisonService.UpdateStoredReferencesForBundle(bundleId, storedReferences);
        await LoadComparisonConfig();
    }

    /// <summary>
    /// Toggles a reference tolerance active/inactive state.
    /// </summary>
    public async Task ToggleReferenceActive(string referenceId)
    {
        if (Bundle?.Identifier is null)
            return;

        var bundleId = Bundle.Identifier;
        var storedReferences = await _comparisonService.GetStoredReferencesForBundle(bundleId);
        var stored = storedReferences.FirstOrDefault(reference => reference.ToleranceId == referenceId);
        if (stored is null)
            return;

        stored.IsActive = !stored.IsActive;
        await _comparisonService.UpdateStoredReferencesForBundle(bundleId, storedReferences);
        await LoadComparisonConfig();
    }

    /// <summary>
    /// Removes a pinned reference from the current bundle.
    /// </summary>
    public async Task RemoveReferenceFromBundle(string referenceId)
    {
        if (Bundle?.Identifier is null)
            return;

        await _comparisonService.RemoveReferenceFromBundle(Bundle.Identifier, referenceId);
        await LoadComparisonConfig();
    }

    /// <summary>
    /// Deactivates a pinned reference without removing it from the bundle.
    /// </summary>
    public async Task DeactivateReference(string referenceId)
    {
        if (Bundle?.Identifier is null)
            return;

        var bundleId = Bundle.Identifier;
        var storedReferences = await _comparisonService.GetStoredReferencesForBundle(bundleId);
        var stored = storedReferences.FirstOrDefault(reference => reference.ToleranceId == referenceId);
        if (stored is null)
            return;

        stored.IsActive = false;
        await _comparisonService.UpdateStoredReferencesForBundle(bundleId, storedReferences);
        await LoadComparisonConfig();
    }

    private void HandleComparisonServiceReferencesChanged()
    {
        _ = LoadComparisonConfig();
    }

    // ---- Category State ----

    /// <summary>All tag definitions offered for the current bundle (global registry).</summary>
    public List<CategoryDefinition> Categories { get; private set; } = [];

    /// <summary>All registered category instances (values) across all categories.</summary>
    public List<CategoryInstance> CategoryInstances { get; private set; } = [];

    /// <summary>
    /// Active per-bundle filter: category id → selected instance id. When a category is
    /// absent from the dictionary, no filtering is applied for that category.
    /// </summary>
    public Dictionary<string, string> CategoryFilters { get; } = [];

    /// <summary>
    /// The trimmed search text, or null when there is no active text search.
    /// </summary>
    public string? SearchText { get; private set; }

    /// <summary>Fires when category filters, column filters or the search text change.</summary>
    public event Action? OnFiltersChanged;

    /// <summary>Loads categories and instances from the service.</summary>
    public async Task LoadCategories()
    {
        Categories = await _categoryService.GetCategories();
        CategoryInstances = await _categoryService.GetInstances(null);
    }

    private void HandleCategoriesChanged()
    {
        _ = HandleCategoriesChangedInternal();
    }

    private async Task HandleCategoriesChangedInternal()
    {
        await LoadCategories();
        // The categories have to be loaded before the reload. The reload's SetBundle calls
        // LoadCategories again as well.
        await ReloadBundle();
    }

    /// <summary>Refreshes the current bundle after assignments change.</summary>
    private void HandleAssignmentsChanged(string? bundleId)
    {
        // Only a change to the bundle being viewed requires a reload.
        if (Bundle?.Identifier == bundleId)
        {
            _ = ReloadBundle();
        }
    }

    // ---- Category Helpers ----

    /// <summary>The category definition a grid column belongs to, or null for non-category columns.</summary>
    public CategoryDefinition? GetCategoryForColumn(string? columnId) =>
        Categories.FirstOrDefault(category => CategoryFields.MetaFieldKey(category) == columnId);

    /// <summary>Resolves an instance id to its registered instance, or null if unknown/deleted.</summary>
    public CategoryInstance? GetCategoryInstance(string? instanceId) =>
        CategoryInstances.FirstOrDefault(instance => instance.Identifier == instanceId);

    /// <summary>
    /// The instance explicitly assigned to a measurement for a given category, or null when
    /// the measurement relies on the default or has no assignment.
    /// </summary>
    public CategoryInstance? GetAssignedInstance(CompactMeasurement measurement, CategoryDefinition category)
    {
        var instanceId = measurement.GetDataFor(CategoryFields.IdFieldKey(category.Identifier))?.ToString();
        return instanceId is null ? null : GetCategoryInstance(instanceId);
    }

    /// <summary>
    /// The default instance configured for a category on the current bundle, or null when no
    /// default is set.
    /// </summary>
    public CategoryInstance? GetBundleDefaultInstance(CategoryDefinition category)
    {
        var stored = Bundle?.CategoryDefaults.FirstOrDefault(item => item.CategoryId == category.Identifier);
        return stored is null ? null : GetCategoryInstance(stored.InstanceId);
    }

    // ---- Filtering ----

    /// <summary>
    /// Sets the filter for a category, or clears it when <paramref name="instanceId"/> is null.
    /// Pagination is reset and a filter change is broadcast.
    /// </summary>
    public void SetCategoryFilter(string categoryId, string? instanceId)
    {
        if (instanceId is null)
        {
            // Clearing a category that has no filter set changes nothing, so pagination is not
            // reset and no event fires.
            if (!CategoryFilters.Remove(categoryId))
                return;
        }
        else
        {
            CategoryFilters[categoryId] = instanceId;
        }

        ResetPagination();
        OnFiltersChanged?.Invoke();
    }

    public void ClearCategoryFilters()
    {
        if (CategoryFilters.Count == 0)
            return;

        CategoryFilters.Clear();
        ResetPagination();
        OnFiltersChanged?.Invoke();
    }

    // ---- Per-column filters (value list + conditions) ----

    /// <summary>The stored filter configuration for a column, or null when none is active.</summary>
    public ColumnFilterConfig? GetColumnFilter(string columnId) =>
        Configuration.ColumnFilters.FirstOrDefault(filter => filter.FieldKey == columnId);

    public bool HasColumnFilter(string columnId) => GetColumnFilter(columnId) is not null;

    public bool HasAnyColumnFilter => Configuration.ColumnFilters.Count > 0;

    /// <summary>
    /// Whether a column's metric is filterable. Formula columns and prediction columns are not.
    /// </summary>
    public bool IsColumnFilterable(string columnId)
    {
        return !FormulaMetrics.IsFormulaMetricId(columnId)
            && PredictionMetrics.GetModelId(columnId) is null;
    }

    /// <summary>
    /// Sets (or, when the config is inactive, clears) the filter for a column, then resets
    /// pagination, persists the configuration, and broadcasts a filter change.
    /// </summary>
    public async Task SetColumnFilter(ColumnFilterConfig config)
    {
        // There is at most one filter per column. Any existing one is removed first, then the new
        // one is added only if it actually constrains rows, so an inactive config acts as a clear.
        Configuration.ColumnFilters.RemoveAll(filter => filter.FieldKey == config.FieldKey);

        if (ColumnFilterIsActive(config))
            Configuration.ColumnFilters.Add(config);

        ResetPagination();
        await SaveConfiguration();
        OnFiltersChanged?.Invoke();
    }

    public async Task ClearColumnFilter(string columnId)
    {
        // Nothing is saved and no event fires when no filter was present for this column.
        var removed = Configuration.ColumnFilters.RemoveAll(filter => filter.FieldKey == columnId);
        if (removed == 0)
            return;

        ResetPagination();
        await SaveConfiguration();
        OnFiltersChanged?.Invoke();
    }

    public async Task ClearAllColumnFilters()
    {
        if (Configuration.ColumnFilters.Count == 0)
            return;

        Configuration.ColumnFilters.Clear();
        ResetPagination();
        await SaveConfiguration();
        OnFiltersChanged?.Invoke();
    }

    /// <summary>
    /// Sets the grid's search text. Null or blank clears the search; otherwise the text is
    /// trimmed. Pagination is reset and a filter change is broadcast.
    /// </summary>
    public void SetSearchText(string? searchText)
    {
        // Blank or null text is stored as null, and trimming makes " a " equal to "a". Setting the
        // same effective text does nothing.
        var normalized = string.IsNullOrWhiteSpace(searchText) ? null : searchText.Trim();
        if (normalized == SearchText)
            return;

        SearchText = normalized;
        ResetPagination();
        OnFiltersChanged?.Invoke();
    }

    /// <summary>
    /// Current distinct values for a column across the current bundle (independent of
    /// pagination), or an empty result when there is no bundle.
    /// </summary>
    public async Task<DistinctFieldValues> GetColumnDistinctValues(
        string columnId,
        CancellationToken cancellationToken = default)
    {
        if (Bundle is null)
            return new DistinctFieldValues([], HasBlanks: false, Truncated: false);

        // At most 1000 distinct values are asked for; the Truncated and TooManyToList flags report
        // what was cut.
        return await _measurementService.GetDistinctFieldValues(Bundle, columnId, 1000, cancellationToken);
    }

    /// <summary>
    /// A filter with no value list and no conditions is inactive and must not affect queries or the indicator.
    /// </summary>
    private static bool ColumnFilterIsActive(ColumnFilterConfig config) =>
        config.ValueListActive || config.Conditions.Any(condition => !string.IsNullOrWhiteSpace(condition.Value));

    /// <summary>
    /// Fields participating in the text search: the bundle's meta and metric ids that are
    /// column-filterable.
    /// </summary>
    private IReadOnlyList<string> SearchableFieldKeys()
    {
        var metricIds = (Bundle?.Meta ?? [])
            .Concat(Bundle?.Metrics ?? [])
            .Select(metric => metric.MetricId)
            .Where(id => !string.IsNullOrEmpty(id) && IsColumnFilterable(id));

        return metricIds.Distinct().ToList();
    }

    /// <summary>
    /// Translates UI-level filter state into container filters. Category filters selecting the
    /// current bundle's default instance for that category are flagged as implicit defaults.
    /// </summary>
    private IReadOnlyCollection<CompactFieldFilter>? BuildFilters()
    {
        var filters = new List<CompactFieldFilter>();

        foreach (var pair in CategoryFilters)
        {
            // The implicit-default flag marks a filter whose selected instance is the bundle's
            // default for that category.
            var isImplicitDefault = Bundle is { } bundle
                                     && bundle.CategoryDefaults.Any(stored => stored.CategoryId == pair.Key && stored.InstanceId == pair.Value);
            filters.Add(new CompactFieldFilter(CategoryFields.IdFieldKey(pair.Key), pair.Value, isImplicitDefault));
        }

        foreach (var config in Configuration.ColumnFilters)
        {
            // Conditions with blank values are dropped here, matching ColumnFilterIsActive, so a
            // filter made only of blank conditions adds nothing.
            var conditions = config.Conditions
                .Where(condition => !string.IsNullOrWhiteSpace(condition.Value))
                .Select(condition => new FieldCondition(condition.Operator, condition.Value, condition.SecondValue))
                .ToList();
            var useValueList = config.ValueListActive;

            if (!useValueList && conditions.Count == 0)
                continue;

            // Column filters identify the field by FieldKey, and the empty string is passed as the
            // category value.
            filters.Add(new CompactFieldFilter(config.FieldKey, string.Empty, false)
            {
                ValueType = config.ValueType,
                SelectedValues = useValueList ? config.SelectedValues : null,
                IncludeBlanks = useValueList && config.IncludeBlanks,
                Conditions = conditions.Count > 0 ? conditions : null,
                ConditionsUseOr = config.ConditionsUseOr
            });
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var fields = SearchableFieldKeys();
            // The search filter is skipped when no field is searchable. A search text with no
            // searchable fields then filters nothing.
            if (fields.Count > 0)
                filters.Add(new CompactFieldFilter(string.Empty, SearchText, false) { FullTextFields = fields });
        }

        // Null, not an empty list, signals that no filtering applies.
        return filters.Count == 0 ? null : filters;
    }

    public List<Metric> GetMetrics()
    {
        return Bundle?.Metrics ?? [];
    }

    public List<Metric> GetMetaMetrics()
    {
        return Bundle?.Meta ?? [];
    }

    /// <summary>
    /// Adds every measurement id matching the current filters to the selection.
    /// </summary>
    public async Task SelectAllMeasurements(CancellationToken cancellationToken = default)
    {
        if (Bundle is null)
            return;

        var ids = await _measurementService.GetMeasurementIds(Bundle, cancellationToken, BuildFilters());

        // The set avoids adding duplicate ids to the observable selection, and only new ids raise
        // collection changes.
        var selected = SelectedMeasurements.ToHashSet();
        foreach (var id in ids)
        {
            // On cancellation, the ids added so far stay selected.
            if (cancellationToken.IsCancellationRequested)
                return;

            if (selected.Add(id))
                SelectedMeasurements.Add(id);
        }
    }

    public void ClearSelectedMeasurements()
    {
        SelectedMeasurements.Clear();
    }

    public async Task<int> GetCount(CancellationToken cancellationToken = default)
    {
        return await _measurementService.GetMeasurementCount(Bundle!, cancellationToken, BuildFilters());
    }

    public IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(
        string sortByColumnId,
        bool ascending = true,
        CancellationToken cancellationToken = default)
    {
        return _measurementService.GetSortedMeasurements(Bundle!, sortByColumnId, ascending, cancellationToken, Skip, Limit, BuildFilters());
    }

    /// <summary>
    /// Moves the pagination window back by one page. No-op when already at the first page.
    /// </summary>
    public void Previous()
    {
        // Stepping back never takes Skip below zero. With Limit 50 and Skip 30, no move happens.
        if (Skip - Limit >= 0)
        {
            Skip -= Limit;
        }
    }

    public void ResetPagination()
    {
        Skip = 0;
    }

    /// <summary>
    /// Moves the pagination window forward by one page. The caller is responsible for ensuring
    /// there are more rows to render (see <see cref="GetCount"/>).
    /// </summary>
    public void Next()
    {
        // There is no upper bound here. Skipping past the end produces an empty page.
        Skip += Limit;
    }
}
