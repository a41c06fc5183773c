/*
 * Wraps another measurement service and forwards nearly every call to it unchanged, adding
 * prediction data only on three read paths: a single bundle, a single compact measurement, and a
 * sorted page of measurements. A bundle read replaces the bundle's prediction-category metrics
 * with metrics built from the active models. A measurement read first builds a context of active
 * models and their cached results, then rewrites each measurement's data: old prediction entries
 * are dropped, found results are appended, and misses are queued for classification. Sorting by a
 * prediction metric loads and enriches the whole filtered bundle, then sorts and pages it in
 * memory.
 */
using System.Runtime.CompilerServices;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Decorates the measurement service so every measurement read out of the
/// vault carries the <c>prediction</c> category. Results are looked up through
/// the prediction service and materialized as plain virtual metrics before
/// anything downstream reads the measurement. Measurements without a cached
/// result are queued for classification.
/// </summary>
public class PredictionEnrichingMeasurementService : IMeasurementService
{
    /// <summary>
    /// The wrapped service, which supplies all raw data; every member that is not enriched here
    /// simply delegates to it.
    /// </summary>
    private readonly IMeasurementService inner;
    /// <summary>
    /// Supplies the active models for a bundle and each model's cached results, and takes
    /// classification requests for results not yet present.
    /// </summary>
    private readonly IPredictionService predictionService;

    /// <summary>
    /// Both dependencies are assigned through tuple deconstruction, with no null checks.
    /// </summary>
    public PredictionEnrichingMeasurementService(IMeasurementService inner, IPredictionService predictionService)
        => (this.inner, this.predictionService) = (inner, predictionService);

    public string VaultId => inner.VaultId;

    /// <summary>
    /// Both get and set go straight to the wrapped service, so the reference measurement lives
    /// there and not in this wrapper.
    /// </summary>
    public Jalsavo.DataVault.Entities.Business.Tuples.MeasurementComponentMetaTuple? ReferenceMeasurement
    {
        get => inner.ReferenceMeasurement;
        set => inner.ReferenceMeasurement = value;
    }

    public Task Initialize() => inner.Initialize();

    public Task<(Stream stream, string fileName)> PickFile() => inner.PickFile();

    /// <summary>
    /// The list comes straight from the wrapped service, so these bundles lack the prediction
    /// metrics that GetMeasurementBundle adds.
    /// </summary>
    public Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles() => inner.GetMeasurementBundles();

    /// <summary>
    /// Fetches from the wrapped service and then enriches; a null result from the wrapped service
    /// stays null.
    /// </summary>
    public async Task<MeasurementBundle?> GetMeasurementBundle(string id)
    {
        var bundle = await inner.GetMeasurementBundle(id);
        return await this.EnrichBundle(bundle);
    }

    public Task<string> CreateMeasurementBundle(string name) => inner.CreateMeasurementBundle(name);

    /// <summary>
    /// Bundles passed back by callers may still carry the prediction metrics that EnrichBundle
    /// appended on read, so they go through PredictionMetrics.StripVirtualMetrics before reaching
    /// the wrapped service.
    /// </summary>
    public Task UpdateMeasurementBundle(MeasurementBundle bundle)
        => inner.UpdateMeasurementBundle(PredictionMetrics.StripVirtualMetrics(bundle));

    public Task DeleteMeasurementBundle(string id) => inner.DeleteMeasurementBundle(id);

    public Task DeleteMeasurementBundle(string id, IProgress<(int Done, int Total)>? progress)
        => inner.DeleteMeasurementBundle(id, progress);

    public Task<string> ImportMeasurementComponentMetaTuples(IAsyncEnumerable<Jalsavo.DataVault.Entities.Business.Tuples.MeasurementComponentMetaTuple> metaTuples, string name, CancellationToken cancellationToken, Action<double>? progressCallback)
        => inner.ImportMeasurementComponentMetaTuples(metaTuples, name, cancellationToken, progressCallback);

    public Task<string> AppendMeasurementTuples(string? name, IAsyncEnumerable<Jalsavo.DataVault.Entities.Business.Tuples.MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken, string? existingBundleId = null)
        => inner.AppendMeasurementTuples(name, metaTuples, cancellationToken, existingBundleId);

    public Task<string> ImportRaa(string name, Stream file, CancellationToken cancellationToken, Action<double>? progressCallback, string? existingBundleId = null)
        => inner.ImportRaa(name, file, cancellationToken, progressCallback, existingBundleId);

    /// <summary>
    /// Subscriptions attach directly to the wrapped service's event, so handlers receive whatever
    /// sender it raises with.
    /// </summary>
    public event EventHandler<string>? BundleMeasurementsChanged
    {
        add => inner.BundleMeasurementsChanged += value;
        remove => inner.BundleMeasurementsChanged -= value;
    }

    public Task<string> GetOrCreateManagedBundle(string managedBy, string name) => inner.GetOrCreateManagedBundle(managedBy, name);

    public Task SyncMeasurementTuples(string bundleId, IAsyncEnumerable<Jalsavo.DataVault.Entities.Business.Tuples.MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken)
        => inner.SyncMeasurementTuples(bundleId, metaTuples, cancellationToken);

    public Task<IReadOnlyCollection<string>> GetMeasurementSourceIdentifiers(string bundleId) => inner.GetMeasurementSourceIdentifiers(bundleId);

    public void NotifyBundleMeasurementsChanged(string bundleId) => inner.NotifyBundleMeasurementsChanged(bundleId);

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

    public Task<int> DeleteMeasurementsBySourceIdentifiers(string bundleId, IReadOnlyCollection<string> sourceIdentifiers)
        => inner.DeleteMeasurementsBySourceIdentifiers(bundleId, sourceIdentifiers);

    public Task<int> DeleteMeasurementsNotIn(string bundleId, IReadOnlyCollection<string> keepSourceIdentifiers)
        => inner.DeleteMeasurementsNotIn(bundleId, keepSourceIdentifiers);

    public Task<int> DeleteMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds)
        => inner.DeleteMeasurements(bundleId, measurementIds);

    public Task<int> CopyMeasurementsToBundle(string targetBundleId, IReadOnlyCollection<string> measurementIds, CancellationToken cancellationToken = default)
        => inner.CopyMeasurementsToBundle(targetBundleId, measurementIds, cancellationToken);

    public Task<bool> CanImportWithPorters() => inner.CanImportWithPorters();

    public Task<bool> CanImport(string fileName) => inner.CanImport(fileName);

    public Task<IReadOnlyCollection<string>> GetImportableExtensions() => inner.GetImportableExtensions();

    public Task<Zalralix.Services.Open.ImportDescription?> DescribeImport(string path, CancellationToken cancellationToken = default)
        => inner.DescribeImport(path, cancellationToken);

    public Task<string?> ImportPath(string path, string? importerId, CancellationToken cancellationToken, Action<double>? progressCallback, string? existingBundleId = null)
        => inner.ImportPath(path, importerId, cancellationToken, progressCallback, existingBundleId);

    public Task<(string? BundleId, string? FileName)> ImportWithPorterChoice(CancellationToken cancellationToken, Action<double>? progressCallback)
        => inner.ImportWithPorterChoice(cancellationToken, progressCallback);

    /// <summary>
    /// Counts and id lists come from the wrapped service alone; no prediction data takes part in
    /// them.
    /// </summary>
    public Task<int> GetMeasurementCount(MeasurementBundle bundle, CancellationToken cancellationToken = default, IReadOnlyCollection<CompactFieldFilter>? filters = null)
        => inner.GetMeasurementCount(bundle, cancellationToken, filters);

    public Task<List<string>> GetMeasurementIds(MeasurementBundle bundle, CancellationToken cancellationToken = default, IReadOnlyCollection<CompactFieldFilter>? filters = null)
        => inner.GetMeasurementIds(bundle, cancellationToken, filters);

    public Task<DistinctFieldValues> GetDistinctFieldValues(MeasurementBundle bundle, string fieldKey, int limit = 1000, CancellationToken cancellationToken = default)
        => inner.GetDistinctFieldValues(bundle, fieldKey, limit, cancellationToken);

    public IReadOnlyDictionary<string, IReadOnlyList<Jalsavo.DataVault.Entities.Business.Categories.CategoryInstance>>? TakeImportCategorySummary(string bundleId)
        => inner.TakeImportCategorySummary(bundleId);

    /// <summary>
    /// Takes one of three paths: no active models passes the call through; a prediction sort column
    /// uses an in-memory sort; any other column lets the wrapped service sort and page, then
    /// enriches each item.
    /// </summary>
    public async IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(
        MeasurementBundle bundle,
        string sortByColumnId,
        bool ascending = true,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        int skip = 0,
        int limit = 200,
        IReadOnlyCollection<CompactFieldFilter>? filters = null)
    {
        // The context is resolved once per call, before the first item is yielded, so enriching
        // each measurement needs no awaits.
        var context = await this.BuildContext(bundle);
        if (context is null)
        {
            // With no active models, the original sort, skip, limit and filters are forwarded, and
            // items are yielded unchanged.
            await foreach (var measurement in inner.GetSortedMeasurements(
                               bundle,
                               sortByColumnId,
                               ascending,
                               cancellationToken,
                               skip,
                               limit,
                               filters))
                yield return measurement;

            yield break;
        }

        if (PredictionMetrics.IsPredictionMetricId(sortByColumnId))
        {
            // Prediction values are enriched after the fetch, so ordering by one
            // needs the whole bundle sorted before the requested page is cut.
            var sorted = new List<CompactMeasurement>();

            // The wrapped service cannot sort on values that do not exist until enrichment. So
            // this requests no sort column, skip 0 and int.MaxValue as the limit, keeping the
            // filters. For example, skip 400 with limit 200 on 10,000 matching measurements
            // enriches all 10,000 to return 200.
            await foreach (var measurement in inner.GetSortedMeasurements(
                               bundle,
                               null,
                               true,
                               cancellationToken,
                               0,
                               int.MaxValue,
                               filters))
                sorted.Add(this.EnrichMeasurement(measurement, context));

            // Paging happens only after the full sort, so the page is cut from the
            // prediction-ordered list and not from the wrapped service's order.
            foreach (var measurement in SortByPredictionValue(sorted, sortByColumnId, ascending)
                                            .Skip(skip)
                                            .Take(limit))
                yield return measurement;

            yield break;
        }

        // For ordinary columns the wrapped service does sorting and paging, so only the requested
        // page is enriched.
        await foreach (var measurement in inner.GetSortedMeasurements(
                           bundle,
                           sortByColumnId,
                           ascending,
                           cancellationToken,
                           skip,
                           limit,
                           filters))
            yield return this.EnrichMeasurement(measurement, context);
    }

    /// <summary>
    /// Returns null only when the wrapped service has no such measurement. A missing bundle or a
    /// bundle with no active models returns the measurement unenriched.
    /// </summary>
    public async Task<CompactMeasurement?> GetCompactMeasurement(string bundleId, string id)
    {
        var measurement = await inner.GetCompactMeasurement(bundleId, id);

        if (measurement is null)
            return null;

        // Uses the wrapped service directly; BuildContext only needs the bundle to look up active
        // models, not this class's enriched metrics.
        var bundle = await inner.GetMeasurementBundle(bundleId);

        if (bundle is null)
            return measurement;

        var context = await this.BuildContext(bundle);

        return context is null ? measurement : this.EnrichMeasurement(measurement, context);
    }

    public Task<MeasurementComponent?> GetMeasurementComponent(string id)
        => inner.GetMeasurementComponent(id);

    public Task OpenMeasurement(string bundleId, string? title = null, object? ownerWindow = null, bool replaceMainWindow = true, string? selectMeasurementId = null)
        => inner.OpenMeasurement(bundleId, title, ownerWindow, replaceMainWindow, selectMeasurementId);

    public Task<string?> GetNameOfBundle(string bundleId) => inner.GetNameOfBundle(bundleId);

    public Task<byte[]?> LoadFile(string fileIdentifier) => inner.LoadFile(fileIdentifier);

    public Task<DateTimeOffset?> GetMeasurementTimestamp(string measurementId)
        => inner.GetMeasurementTimestamp(measurementId);

    /// <summary>
    /// Resolves everything needed to enrich one read (or one page of a bundle
    /// view) - the active models and their cached result maps. Null means no
    /// model applies and the measurements pass through untouched.
    /// </summary>
    private async Task<EnrichmentContext?> BuildContext(MeasurementBundle? bundle)
    {
        // BuildContext: with no active models it returns null, which every caller treats as "yield
        // unchanged".
        var activeModels = await predictionService.GetActiveModelsForBundle(bundle);

        if (activeModels.Count == 0)
            return null;

        var resultsByModel = new Dictionary<string, IReadOnlyDictionary<string, PredictionResult>>();

        // Results are fetched one model at a time. Models without an Identifier get no map but
        // stay in Models, and EnrichMeasurement skips them before any map lookup.
        foreach (var model in activeModels.Where(model => model.Identifier is not null))
            resultsByModel[model.Identifier!] = await predictionService.GetResultsForModel(model.Identifier!);

        return new EnrichmentContext(activeModels, resultsByModel);
    }

    /// <summary>
    /// EnrichBundle asks for the active models itself instead of using BuildContext, since bundle
    /// metrics need no cached results.
    /// </summary>
    private async Task<MeasurementBundle?> EnrichBundle(MeasurementBundle? bundle)
    {
        if (bundle is null)
            return null;

        var models = await predictionService.GetActiveModelsForBundle(bundle);

        if (models.Count == 0)
            return bundle;

        // The with-expression yields a copy whose Metrics drop every "prediction" category entry
        // and then append each model's metrics, so enriching twice does not duplicate them.
        // Example: metrics A and B (prediction), plus one model yielding P1 and P2, give A, P1,
        // P2.
        return bundle with
        {
            Metrics =
            [
                .. bundle.Metrics.Where(metric => metric.Category != "prediction"),
                .. models.SelectMany(PredictionMetrics.ToMetrics)
            ]
        };
    }

    private CompactMeasurement EnrichMeasurement(CompactMeasurement measurement, EnrichmentContext context)
    {
        // Existing prediction entries are removed first, so a measurement that already carries
        // them gets current values instead of duplicates. The new list leaves measurement.Data
        // itself unchanged.
        var data = new List<CompactData>(measurement.Data.Where(entry => !PredictionMetrics.IsPredictionMetricId(entry.MetricId)));

        foreach (var model in context.Models)
        {
            // Models without an identifier have no entry in ResultsByModel, so skipping them here
            // also keeps the indexer lookups below from failing.
            if (model.Identifier is null)
                continue;

            // Composite image sources resolve results by a key built from the measurement, and
            // misses are always queued as rendered classifications.
            if (CompositeImageSource.IsComposite(model.ImageSourceId))
            {
                // If the measurement lacks any part the composite needs, this model adds nothing
                // and nothing is queued.
                if (!CompositeImageSource.CarriesAllParts(measurement, model.ImageSourceId))
                {
                    continue;
                }

                var key = CompositeImageSource.ImageKey(measurement, model.ImageSourceId);

                if (context.ResultsByModel[model.Identifier].TryGetValue(key, out var compositeResult))
                {
                    data.AddRange(PredictionMetrics.ToData(model, compositeResult));
                }
                else
                {
                    // On a miss the request is only queued, so this read returns without this
                    // model's values; a later read can find them once the result is cached.
                    predictionService.QueueRenderedClassification(model, measurement, key);
                }

                continue;
            }

            // Non-composite sources look for a real image first and fall back to plot data only
            // when no image is found.
            var image = PredictionMetrics.FindImage(measurement, model.ImageSourceId);

            if (image is null)
            {
                // With neither an image nor plot data for this source, the model contributes
                // nothing to the measurement.
                if (!Zalralix.Services.Gloss.HeightmapPredictionSource.CarriesPlotData(measurement, model.ImageSourceId))
                    continue;

                // Plot-backed measurements have no image: they are resolved and
                // queued by a key derived from the measurement.
                var plotKey = Zalralix.Services.Gloss.HeightmapPredictionSource.ImageKey(measurement, model.ImageSourceId);

                // Plot-backed results follow the same hit-or-queue pattern as composites, using
                // the heightmap key.
                if (context.ResultsByModel[model.Identifier].TryGetValue(plotKey, out var plotResult))
                {
                    data.AddRange(PredictionMetrics.ToData(model, plotResult));
                }
                else
                {
                    predictionService.QueueRenderedClassification(model, measurement, plotKey);
                }

                continue;
            }

            // Results are keyed by the image hash; fall back to the id when the
            // hash is missing.
            var imageKey = image.Hash ?? image.Id;

            // Hit: appends the result as data entries built by PredictionMetrics.ToData for this
            // model.
            if (context.ResultsByModel[model.Identifier].TryGetValue(imageKey, out var result))
            {
                data.AddRange(PredictionMetrics.ToData(model, result));
            }
            else if (model.SourceRecipes.Count > 0)
            {
                predictionService.QueueRenderedClassification(model, measurement, imageKey);
            }
            else
            {
                // Without recipes, the stored image is classified directly by its id, and the
                // result is cached under imageKey (hash, or id when the hash is missing).
                predictionService.QueueClassification(model, image.Id, imageKey);
            }
        }

        // Returns a copy carrying the rebuilt data list; models that were skipped or queued simply
        // add no entries.
        return measurement with { Data = data };
    }

    /// <summary>
    /// Measurements carrying the value are ordered by it; items without the
    /// value group at the end.
    /// </summary>
    private static IEnumerable<CompactMeasurement> SortByPredictionValue(List<CompactMeasurement> measurements, string metricId, bool ascending)
    {
        // Both queries are lazy and call GetDataFor again each time they are enumerated. The
        // without-value group keeps the input order, which here is the wrapped service's unsorted
        // order.
        var withValue = measurements.Where(measurement => measurement.GetDataFor(metricId) is not null);
        var withoutValue = measurements.Where(measurement => measurement.GetDataFor(metricId) is null);

        // OrderBy and OrderByDescending are stable, so measurements with equal keys keep their
        // input order.
        var ordered = ascending
            ? withValue.OrderBy(measurement => measurement.GetDataFor(metricId), PredictionValueComparer.Instance)
            : withValue.OrderByDescending(measurement => measurement.GetDataFor(metricId), PredictionValueComparer.Instance);

        // Measurements without a value come last in both directions. Example: values 0.9, none and
        // 0.2 sort ascending to 0.2, 0.9, none, and descending to 0.9, 0.2, none.
        return ordered.Concat(withoutValue);
    }

    /// <summary>
    /// Per-read enrichment state resolved before the inner services run, so the
    /// per-measurement enrichment has no awaits inside a lazy fetch projection.
    /// </summary>
    private sealed record EnrichmentContext(
        List<PredictionModel> Models,
        Dictionary<string, IReadOnlyDictionary<string, PredictionResult>> ResultsByModel);

    /// <summary>
    /// Orders numeric values numerically and everything else by its display
    /// string; nulls come first.
    /// </summary>
    private sealed class PredictionValueComparer : IComparer<object?>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every sort.
        /// </summary>
        public static readonly PredictionValueComparer Instance = new();

        /// <summary>
        /// Only two boxed doubles compare numerically; for example, 0.2 against 0.7 gives a
        /// negative result. Any other pair, including a double against a string, compares ToString
        /// output ordinally, ignoring case. Within SortByPredictionValue the null branches never
        /// fire, because null keys are filtered out first.
        /// </summary>
        public int Compare(object? first, object? second) => (first, second) switch
        {
            (null, null) => 0,
            (null, _) => -1,
            (_, null) => 1,
            (double firstClass, double secondClass) => firstClass.CompareTo(secondClass),
            _ => string.Compare(first!.ToString(), second!.ToString(), StringComparison.OrdinalIgnoreCase)
        };
    }
}
