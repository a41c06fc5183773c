/*
 * Wraps another measurement service so that formula columns show up as computed metrics.
 * GetMeasurementBundle adds metric definitions for the active formula columns to a loaded bundle.
 * Rows from GetSortedMeasurements and GetCompactMeasurement gain values evaluated through a
 * per-bundle formula context. UpdateMeasurementBundle strips the computed metrics before the inner
 * service stores the bundle. The update, delete, import, append, sync and copy calls tell the
 * context service to invalidate the affected bundle, and the remaining members forward to the
 * inner service unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zalralix.Services;
using Zalralix.Services.Open;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Vault.Formulas;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Wraps the native <see cref="IMeasurementService"/>:
/// <list type="bullet">
///   <item><description>Formula columns are evaluated and exposed as virtual metrics on
///     loaded bundles and measurements.</description></item>
///   <item><description>Mutations and imports drop the formula context cache for the affected bundle.</description></item>
/// </list>
/// </summary>
public class FormulaEnrichingMeasurementService : IMeasurementService
{
    /// <summary>
    /// Every public member ends in a call to this wrapped service; the two formula services only
    /// add to or adjust what it returns.
    /// </summary>
    private readonly IMeasurementService inner;
    /// <summary>
    /// Supplies the active formula columns that EnrichBundle turns into metric definitions on a
    /// bundle.
    /// </summary>
    private readonly IFormulaService _formulaService;
    /// <summary>
    /// Provides per-bundle formula contexts for row evaluation and receives an InvalidateBundle
    /// call after a bundle's data changes.
    /// </summary>
    private readonly IFormulaContextService _contextService;

    public FormulaEnrichingMeasurementService(IMeasurementService inner, IFormulaService formulaService, IFormulaContextService contextService)
    {
        this.inner = inner;
        _formulaService = formulaService;
        _contextService = contextService;
    }

    public string VaultId => inner.VaultId;

    /// <summary>
    /// Both accessors go straight to the inner service's property, so a value set here is the one
    /// the inner service reads.
    /// </summary>
    public MeasurementComponentMetaTuple? ReferenceMeasurement
    {
        get => inner.ReferenceMeasurement;
        set => inner.ReferenceMeasurement = value;
    }

    public Task Initialize() => inner.Initialize();

    public Task<(System.IO.Stream stream, string fileName)> PickFile() => inner.PickFile();

    /// <summary>
    /// Bundles in this list come back exactly as the inner service gives them, with no formula
    /// metrics; only GetMeasurementBundle adds those.
    /// </summary>
    public Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles() => inner.GetMeasurementBundles();

    /// <summary>
    /// EnrichBundle returns null for a missing bundle and the same instance when no formula column
    /// is active, so callers only get a copy when there is something to add.
    /// </summary>
    public async Task<MeasurementBundle?> GetMeasurementBundle(string id)
    {
        var bundle = await inner.GetMeasurementBundle(id);
        return await EnrichBundle(bundle);
    }

    public Task<string?> CreateMeasurementBundle(string name) => inner.CreateMeasurementBundle(name);

    public async Task UpdateMeasurementBundle(MeasurementBundle bundle)
    {
        // Strip virtual formula metrics before persisting.
        await inner.UpdateMeasurementBundle(FormulaMetrics.StripVirtualMetrics(bundle));
        // This runs only after the inner update completes, so an exception from the inner call
        // propagates before any invalidation.
        _contextService.InvalidateBundle(bundle.Identifier);
    }

    public Task DeleteMeasurementBundle(string id) => DeleteMeasurementBundle(id, null);

    public Task DeleteMeasurementBundle(string id, System.IProgress<(int Done, int Total)>? progress)
    {
        // Here the invalidation comes before the inner delete, so it happens even when the delete
        // then fails or is cancelled.
        _contextService.InvalidateBundle(id);
        return inner.DeleteMeasurementBundle(id, progress);
    }

    public async Task<string?> ImportMeasurementComponentMetaTuples(IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, string name, CancellationToken cancellationToken, System.Action<double>? progressCallback)
    {
        var id = await inner.ImportMeasurementComponentMetaTuples(metaTuples, name, cancellationToken, progressCallback);
        _contextService.InvalidateBundle(id);
        return id;
    }

    public async Task<string?> AppendMeasurementTuples(string name, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken, string? existingBundleId = null)
    {
        var id = await inner.AppendMeasurementTuples(name, metaTuples, cancellationToken, existingBundleId);
        // When the inner call returns no id, the bundle targeted through existingBundleId is
        // invalidated instead; for example, id null with existingBundleId "b1" invalidates "b1".
        _contextService.InvalidateBundle(id ?? existingBundleId);
        return id;
    }

    public async Task<string?> ImportRaa(string name, System.IO.Stream file, CancellationToken cancellationToken, System.Action<double>? progressCallback, string? existingBundleId = null)
    {
        var id = await inner.ImportRaa(name, file, cancellationToken, progressCallback, existingBundleId);
        // Same fallback as AppendMeasurementTuples: the returned id, or else the existing bundle
        // that was targeted.
        _contextService.InvalidateBundle(id ?? existingBundleId);
        return id;
    }

    public event System.EventHandler<string>? BundleMeasurementsChanged
    {
        // Handlers are attached to the inner service's event, so the inner service raises them,
        // and removal must pass the same delegate that was added.
        add => inner.BundleMeasurementsChanged += value;
        remove => inner.BundleMeasurementsChanged -= value;
    }

    public Task<string> GetOrCreateManagedBundle(string managedBy, string name)
        => inner.GetOrCreateManagedBundle(managedBy, name);

    public async Task SyncMeasurementTuples(string bundleId, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken)
    {
        await inner.SyncMeasurementTuples(bundleId, metaTuples, cancellationToken);
        // Invalidation waits until the whole sync has finished, so a context requested during the
        // sync is dropped afterwards.
        _contextService.InvalidateBundle(bundleId);
    }

    public Task<IReadOnlyCollection<string>> GetMeasurementSourceIdentifiers(string bundleId)
        => inner.GetMeasurementSourceIdentifiers(bundleId);

    public void NotifyBundleMeasurementsChanged(string bundleId) => inner.NotifyBundleMeasurementsChanged(bundleId);

    /// <summary>
    /// This call and the harvest-apply, rename and text-setting calls below forward without
    /// invalidating the formula context, unlike the delete and sync calls.
    /// </summary>
    public Task<HarvestedStoreResult> StoreHarvested(string bundleId, MeasurementComponentMetaTuple tuple, HarvestStoreOptions options, CancellationToken cancellationToken)
        => inner.StoreHarvested(bundleId, tuple, options, cancellationToken);

    public Task<IReadOnlySet<string>> ApplyHarvestedChanges(string bundleId, string harvestName, IReadOnlyList<ReimportConflict> conflicts, IReadOnlySet<string> partial, Func<string, Task<MeasurementComponentMetaTuple?>> load, CancellationToken cancellationToken)
        => inner.ApplyHarvestedChanges(bundleId, harvestName, conflicts, partial, load, cancellationToken);

    public Task<bool> RenameMeasurementBySourceIdentifier(string bundleId, string sourceIdentifier, string name, IReadOnlyDictionary<string, string>? texts = null)
        => inner.RenameMeasurementBySourceIdentifier(bundleId, sourceIdentifier, name, texts);

    public Task<int> SetMeasurementText(string bundleId, IReadOnlyCollection<string> measurementIds, string field, string value)
        => inner.SetMeasurementText(bundleId, measurementIds, field, value);

    public Task<IReadOnlyDictionary<string, string>> GetSourceIdentifiers(IReadOnlyCollection<string> measurementIds)
        => inner.GetSourceIdentifiers(measurementIds);

    public Task<IReadOnlyDictionary<string, int>> CountFieldValues(MeasurementBundle bundle, string fieldKey, IReadOnlyCollection<CompactFieldFilter>? filters = null, CancellationToken cancellationToken = default)
        => inner.CountFieldValues(bundle, fieldKey, filters, cancellationToken);

    public IReadOnlyList<string> TakeImportProblems(string bundleId) => inner.TakeImportProblems(bundleId);

    public Task<string?> GetBundleIdOfMeasurement(string measurementId) => inner.GetBundleIdOfMeasurement(measurementId);

    public async Task<int> DeleteMeasurementsBySourceIdentifiers(string bundleId, IReadOnlyCollection<string> sourceIdentifiers)
    {
        var deleted = await inner.DeleteMeasurementsBySourceIdentifiers(bundleId, sourceIdentifiers);
        // The inner count is returned unchanged, and the bundle is invalidated whatever that count
        // is, including zero.
        _contextService.InvalidateBundle(bundleId);
        return deleted;
    }

    public async Task<int> DeleteMeasurementsNotIn(string bundleId, IReadOnlyCollection<string> keepSourceIdentifiers)
    {
        var deleted = await inner.DeleteMeasurementsNotIn(bundleId, keepSourceIdentifiers);
        _contextService.InvalidateBundle(bundleId);
        return deleted;
    }

    public async Task<int> DeleteMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds)
    {
        var deleted = await inner.DeleteMeasurements(bundleId, measurementIds);
        _contextService.InvalidateBundle(bundleId);
        return deleted;
    }

    public async Task<int> CopyMeasurementsToBundle(string targetBundleId, IReadOnlyCollection<string> measurementIds, CancellationToken cancellationToken = default)
    {
        var copied = await inner.CopyMeasurementsToBundle(targetBundleId, measurementIds, cancellationToken);
        // Only the target bundle is invalidated, since it is the one that gained rows; the bundles
        // the rows came from are left as they are.
        _contextService.InvalidateBundle(targetBundleId);
        return copied;
    }

    public Task<bool> CanImportWithPorters() => inner.CanImportWithPorters();

    public Task<bool> CanImport(string fileName) => inner.CanImport(fileName);

    public Task<IReadOnlyCollection<string>> GetImportableExtensions() => inner.GetImportableExtensions();

    public Task<ImportDescription> DescribeImport(string path, CancellationToken cancellationToken = default)
        => inner.DescribeImport(path, cancellationToken);

    public async Task<string?> ImportPath(string path, string importerId, CancellationToken cancellationToken, System.Action<double>? progressCallback, string? existingBundleId = null)
    {
        var id = await inner.ImportPath(path, importerId, cancellationToken, progressCallback, existingBundleId);
        _contextService.InvalidateBundle(id ?? existingBundleId);
        return id;
    }

    /// <summary>
    /// Unlike ImportPath, this import forwards without invalidating any bundle.
    /// </summary>
    public Task<(string? BundleId, string? FileName)> ImportWithPorterChoice(CancellationToken cancellationToken, System.Action<double>? progressCallback)
        => inner.ImportWithPorterChoice(cancellationToken, progressCallback);

    /// <summary>
    /// Counts, ids and distinct values come from the inner service alone, so no formula evaluation
    /// happens in these calls.
    /// </summary>
    public Task<int> GetMeasurementCount(MeasurementBundle bundle, CancellationToken cancellationToken = default, IReadOnlyCollection<CompactFieldFilter>? filters = null)
        => inner.GetMeasurementCount(bundle, cancellationToken, filters);

    public Task<List<string>> GetMeasurementIds(MeasurementBundle bundle, CancellationToken cancellationToken = default, IReadOnlyCollection<CompactFieldFilter>? filters = null)
        => inner.GetMeasurementIds(bundle, cancellationToken, filters);

    public Task<DistinctFieldValues> GetDistinctFieldValues(MeasurementBundle bundle, string fieldKey, int limit = 1000, CancellationToken cancellationToken = default)
        => inner.GetDistinctFieldValues(bundle, fieldKey, limit, cancellationToken);

    public IReadOnlyDictionary<string, IReadOnlyList<CategoryInstance>> TakeImportCategorySummary(string bundleId)
        => inner.TakeImportCategorySummary(bundleId);

    /// <summary>
    /// Chooses one of three paths: with no context or no columns, inner rows pass through as they
    /// are; when sorting by a formula metric, every row is loaded, evaluated and sorted in memory;
    /// for any other sort the inner service sorts and pages, then each returned row is evaluated.
    /// </summary>
    public async IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(
        MeasurementBundle bundle,
        string? sortByColumnId,
        bool ascending = true,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        int skip = 0,
        int limit = 200,
        IReadOnlyCollection<CompactFieldFilter>? filters = null)
    {
        // Resolve the table's active formula columns once instead of once per row.
        var context = await _contextService.GetContextForBundle(bundle);

        // A null context or one without columns leaves nothing to evaluate, so rows come out
        // exactly as the inner service yields them.
        if (context == null || !context.HasColumns)
        {
            await foreach (var measurement in inner.GetSortedMeasurements(bundle, sortByColumnId, ascending, cancellationToken, skip, limit, filters))
                yield return measurement;
            yield break;
        }

        if (FormulaMetrics.IsFormulaMetricId(sortByColumnId))
        {
            // A formula value can only be ordered after the rows are evaluated, so take the
            // full ordering, enrich every row, then apply the formula-value ordering and the
            // requested window in memory.
            var all = new List<CompactMeasurement>();
            // Every filtered row is read unpaged (skip 0, limit int.MaxValue) in the inner
            // service's default ascending order; for example skip 400 and limit 200 over 5,000
            // filtered rows evaluates all 5,000 to return positions 401 to 600 of the formula
            // ordering.
            await foreach (var measurement in inner.GetSortedMeasurements(bundle, null, true, cancellationToken, 0, int.MaxValue, filters))
                all.Add(EnrichMeasurement(measurement, context));

            // Skip and Take run after the formula ordering, so the window applies to the sorted
            // formula values rather than to the inner order.
            foreach (var measurement in SortByFormulaValue(all, sortByColumnId!, ascending).Skip(skip).Take(limit))
                yield return measurement;
            yield break;
        }

        // Here the inner service does the sorting and paging, so only rows inside the requested
        // window are evaluated.
        await foreach (var measurement in inner.GetSortedMeasurements(bundle, sortByColumnId, ascending, cancellationToken, skip, limit, filters))
            yield return EnrichMeasurement(measurement, context);
    }

    /// <summary>
    /// Returns one measurement with any of the bundle's formula columns evaluated in
    /// it — the same enrichment <see cref="GetSortedMeasurements"/> applies to rows.
    /// </summary>
    public async Task<CompactMeasurement?> GetCompactMeasurement(string bundleId, string id)
    {
        var measurement = await inner.GetCompactMeasurement(bundleId, id);
        if (measurement == null)
            return null;

        // The bundle is loaded through the inner service, so EnrichBundle's metric merging is
        // skipped for a lookup that only needs the context.
        var bundle = await inner.GetMeasurementBundle(bundleId);
        // Without a bundle no context can be requested, so the row is returned unevaluated instead
        // of failing.
        if (bundle == null)
            return measurement;

        var context = await _contextService.GetContextForBundle(bundle);
        // Same test as GetSortedMeasurements: a null context or no columns leaves the row as
        // loaded.
        return context != null && context.HasColumns
            ? EnrichMeasurement(measurement, context)
            : measurement;
    }

    public Task<MeasurementComponent?> GetMeasurementComponent(string id) => inner.GetMeasurementComponent(id);

    public Task OpenMeasurement(string bundleId, string? title = null, object? ownerWindow = null, bool replaceMainWindow = true, string? selectMeasurementId = null)
        => inner.OpenMeasurement(bundleId, title, ownerWindow, replaceMainWindow, selectMeasurementId);

    public Task<string?> GetNameOfBundle(string bundleId) => inner.GetNameOfBundle(bundleId);

    public Task<byte[]> LoadFile(string fileIdentifier) => inner.LoadFile(fileIdentifier);

    public Task<System.DateTimeOffset?> GetMeasurementTimestamp(string measurementId)
        => inner.GetMeasurementTimestamp(measurementId);

    /// <summary>
    /// Returns null for a null bundle and the same instance when there are no active columns;
    /// otherwise it returns a copy holding the non-formula metrics followed by one metric per
    /// column, so metrics already in category "formula" are replaced, not duplicated.
    /// </summary>
    private async Task<MeasurementBundle?> EnrichBundle(MeasurementBundle? bundle)
    {
        if (bundle == null)
            return null;

        var columns = await _formulaService.GetActiveFormulaColumnsForBundle(bundle);
        if (columns.Count == 0)
            return bundle;

        // Replace any formula metrics on a copy of the bundle with the active formula columns.
        var enriched = bundle with { };
        // Assigning Metrics on the copy leaves the original bundle's property as it was; for
        // example metrics A, B and an old formula F with two active columns give A, B, then the
        // two column metrics.
        enriched.Metrics = [
            .. bundle.Metrics.Where(metric => metric.Category != "formula"),
            .. columns.Select(FormulaBundleContext.ToMetric),
        ];
        return enriched;
    }

    /// <summary>
    /// Builds a new row by dropping data whose metric id is a formula id and appending each
    /// evaluated result that has a value; for example data [w, old formula] with results fx = 3.5
    /// and fy empty gives [w, fx = 3.5].
    /// </summary>
    private static CompactMeasurement EnrichMeasurement(CompactMeasurement measurement, FormulaBundleContext context)
    {
        var evaluation = context.EvaluateRow(measurement);
        var data = new List<CompactData>(measurement.Data.Where(entry => !FormulaMetrics.IsFormulaMetricId(entry.MetricId)));
        foreach (var (metricId, result) in evaluation.Results)
        {
            if (result.HasValue)
                data.Add(new CompactData(metricId, result.Value));
        }

        // The input row is not modified: the copy carries the new data list.
        return measurement with { Data = data };
    }

    /// <summary>
    /// Rows with data for the metric are ordered by FormulaValueComparer, and rows without it
    /// follow in their incoming order in both directions; ties keep the inner order because LINQ
    /// ordering is stable. For example values 3, none, 1 give 1, 3, none ascending and 3, 1, none
    /// descending.
    /// </summary>
    private static IEnumerable<CompactMeasurement> SortByFormulaValue(List<CompactMeasurement> measurements, string metricId, bool ascending)
    {
        var withValue = measurements.Where(measurement => measurement.GetDataFor(metricId) != null);
        var withoutValue = measurements.Where(measurement => measurement.GetDataFor(metricId) == null);
        return (ascending ? withValue.OrderBy(measurement => measurement.GetDataFor(metricId), FormulaValueComparer.Instance) : withValue.OrderByDescending(measurement => measurement.GetDataFor(metricId), FormulaValueComparer.Instance))
            .Concat(withoutValue);
    }

    /// <summary>
    /// Orders formula values: doubles numerically, booleans with false before true, and any other
    /// pairing by case-insensitive ordinal comparison of their text.
    /// </summary>
    private sealed class FormulaValueComparer : IComparer<object?>
    {
        public static readonly FormulaValueComparer Instance = new();

        public int Compare(object? first, object? second)
        {
            // Nulls sort first and equal each other, although SortByFormulaValue filters out rows
            // whose key is null before ordering.
            if (first == null)
                return second == null ? 0 : -1;
            if (second == null)
                return 1;

            // Both operands must be double; a double against an int or a string falls through to
            // the text comparison below.
            if (first is double firstNumber && second is double secondNumber)
                return firstNumber.CompareTo(secondNumber);
            if (first is bool firstBoolean && second is bool secondBoolean)
                return firstBoolean.CompareTo(secondBoolean);

            // Mixed types compare as text, so the double 10 against the string "9" compares "10"
            // with "9" and puts 10 first.
            return string.Compare(first.ToString(), second.ToString(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
