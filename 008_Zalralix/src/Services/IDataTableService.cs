/*
 * Declares the surface a data table view uses for one bundle: the bundle itself, paging through
 * Limit and Skip, a selection, reference tolerances, formula and prediction cell states, category
 * lookups and filters, column filters and search text. Read-only state is exposed as properties,
 * and changes go through the setter and toggle methods. Five parameterless events report changes
 * to relative values, references, formula configuration, hidden columns and filters, and
 * subscribers re-read the properties to find out what changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;
using Schema;

namespace Zalralix.Services;

/// <summary>
/// State and operations of the measurement data table of one bundle: paging, selection, references,
/// formulas, predictions, categories and column filters.
/// </summary>
public interface IDataTableService
{
    /// <summary>The bundle the table shows.</summary>
    MeasurementBundle Bundle { get; }

    /// <summary>
    /// The property is settable, so assigning a new collection leaves any CollectionChanged
    /// handlers attached to the old instance.
    /// </summary>
    ObservableCollection<string> SelectedMeasurements { get; set; }

    Dictionary<string, int> IdIndexMap { get; set; }

    Dictionary<string, string> IdNameMap { get; set; }

    List<ReferenceTolerance> ActiveReferences { get; set; }

    List<ReferenceTolerance> AllReferences { get; set; }

    IComparisonService ComparisonService { get; }

    bool UseRelativeValues { get; set; }

    /// <summary>
    /// Limit and Skip are read-only here; through this interface they change only via SetPageSize,
    /// Previous, Next and ResetPagination.
    /// </summary>
    int Limit { get; }

    int Skip { get; }

    DataTableConfiguration Configuration { get; }

    FormulaBundleContext FormulaContext { get; }

    List<PredictionModel> ActivePredictionModels { get; }

    IReadOnlySet<string> HiddenColumnIds { get; }

    List<CategoryDefinition> Categories { get; }

    List<CategoryInstance> CategoryInstances { get; }

    Dictionary<string, string> CategoryFilters { get; }

    string SearchText { get; }

    bool HasAnyColumnFilter { get; }

    bool IsReferenceActive(string referenceId);

    /// <summary>
    /// The only paging call that returns a result; Previous, Next and ResetPagination return
    /// nothing.
    /// </summary>
    bool SetPageSize(int pageSize);

    Task SetBundle(string bundleId);

    Task LoadFormulaConfig();

    Task ReloadBundle();

    FormulaCellResult GetFormulaCellState(CompactMeasurement measurement, string columnId);

    /// <summary>
    /// Unlike GetFormulaCellState, this returns a nullable state, so callers must handle null.
    /// </summary>
    PredictionCellState? GetPredictionCellState(CompactMeasurement measurement, string columnId);

    string DescribeMissingReferences(IReadOnlyList<string> missingReferences);

    string GetCellColor(CompactMeasurement measurement, string columnId);

    Task SaveConfiguration();

    Task HideColumn(string columnId);

    Task ShowColumn(string columnId);

    Task<CompactMeasurement> GetMeasurement(string measurementId);

    /// <summary>
    /// ComparedReference and ReferenceMeasurement look up in opposite directions, row to reference
    /// and reference to row, and either may give null.
    /// </summary>
    ReferenceTolerance? ComparedReference(CompactMeasurement row);

    CompactMeasurement? ReferenceMeasurement(ReferenceTolerance reference);

    Task LoadComparisonConfig();

    double? GetReferenceValueForMetric(string metricId);

    (double WarnLower, double WarnUpper, double ErrLower, double ErrUpper)? GetToleranceForMetric(string metricId);

    string GetAcceptanceClass(object componentValue, string metricId);

    bool IsMeasurementReferenced(string measurementId);

    Task ToggleReferenceForMeasurement(CompactMeasurement measurement);

    Task ToggleReferenceActive(string referenceId);

    Task RemoveReferenceFromBundle(string referenceId);

    Task DeactivateReference(string referenceId);

    Task LoadCategories();

    CategoryDefinition GetCategoryForColumn(string columnId);

    CategoryInstance GetCategoryInstance(string instanceId);

    CategoryInstance GetAssignedInstance(CompactMeasurement measurement, CategoryDefinition category);

    CategoryInstance GetBundleDefaultInstance(CategoryDefinition category);

    /// <summary>
    /// Category filters and search text are set synchronously, while column filter changes return a
    /// Task to await.
    /// </summary>
    void SetCategoryFilter(string categoryId, string instanceId);

    void ClearCategoryFilters();

    ColumnFilterConfig GetColumnFilter(string columnId);

    bool HasColumnFilter(string columnId);

    bool IsColumnFilterable(string columnId);

    Task SetColumnFilter(ColumnFilterConfig config);

    Task ClearColumnFilter(string columnId);

    Task ClearAllColumnFilters();

    void SetSearchText(string searchText);

    Task<DistinctFieldValues> GetColumnDistinctValues(string columnId, CancellationToken cancellationToken = default);

    List<Metric> GetMetrics();

    List<Metric> GetMetaMetrics();

    /// <summary>
    /// Selecting everything is async and cancellable, while clearing the selection is synchronous.
    /// </summary>
    Task SelectAllMeasurements(CancellationToken cancellationToken = default);

    void ClearSelectedMeasurements();

    Task<int> GetCount(CancellationToken cancellationToken = default);

    /// <summary>
    /// Rows are streamed as an async sequence rather than returned as a list; the token is taken as
    /// an ordinary parameter.
    /// </summary>
    IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(string sortByColumnId, bool ascending = true,
        CancellationToken cancellationToken = default);

    void Previous();

    void ResetPagination();

    void Next();

    /// <summary>
    /// Each event passes no arguments, so handlers read the current state back from the properties.
    /// </summary>
    event Action OnUseRelativeValuesChanged;

    event Action OnReferencesChanged;

    event Action OnFormulaConfigChanged;

    event Action OnHiddenColumnsChanged;

    event Action OnFiltersChanged;
}
