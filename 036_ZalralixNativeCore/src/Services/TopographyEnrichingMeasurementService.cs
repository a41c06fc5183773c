/*
 * Wraps another measurement service and adds heightmap topography metrics to what it returns. The
 * read paths (GetMeasurementBundle, GetSortedMeasurements and GetCompactMeasurement) each call
 * BuildContext once, which gathers the bundle's non-HDR heightmap sources and fetches their cached
 * results. EnrichBundle then uses that context to rebuild the bundle's metric list, and
 * EnrichMeasurement uses it to rebuild each row's Data. UpdateMeasurementBundle strips the added
 * metrics before forwarding the bundle. All other members forward to the wrapped service
 * unchanged, and no state is kept between calls apart from the two injected services.
 */
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Gloss;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Topography;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Delegating decorator that surfaces heightmap-derived topography metrics on read.
/// Bundles gain one set of topography metrics per heightmap source that has cached
/// results, and measurements gain the matching Data entries taken from the
/// per-source results of the topography analysis service. A measurement without a
/// cached result has its computation queued when its plot data carries that source.
/// Pure view decoration: the virtual metrics are stripped again before a bundle is
/// written back.
///
/// The only dispatch rule is "is this a TopographyResult-shaped metric" - a pure
/// type check; no source-specific branches.
/// </summary>
public class TopographyEnrichingMeasurementService : IMeasurementService
{
    /// <summary>
    /// Target of every pass-through. Event handlers are also attached here, so subscribers see the
    /// events this inner service raises.
    /// </summary>
    private readonly IMeasurementService _inner;
    /// <summary>
    /// Serves two purposes: reading cached results per heightmap source, and queuing a computation
    /// for rows that have no result yet.
    /// </summary>
    private readonly ITopographyAnalysisService _topographyService;

    public TopographyEnrichingMeasurementService(IMeasurementService inner, ITopographyAnalysisService topographyService)
    {
        _inner = inner;
        _topographyService = topographyService;
    }

    /// <summary>
    /// The heightmap sources of one bundle and their cached results. The context is
    /// built once per request rather than once per row.
    /// </summary>
    private sealed record EnrichmentContext(
        List<HeightmapMetricDescriptor> Descriptors,
        Dictionary<string, IReadOnlyDictionary<string, TopographyResult>> ResultsBySource);

    /// <summary>
    /// Returns null when the bundle has no non-HDR heightmap source, and callers treat null as
    /// "skip enrichment entirely". Results are fetched one source at a time and keyed by the
    /// descriptor's MetricId. If two descriptors share a MetricId, the later fetch overwrites the
    /// earlier one, and both descriptors then read the same entry.
    /// </summary>
    private async Task<EnrichmentContext?> BuildContext(MeasurementBundle bundle)
    {
        // Descriptors flagged UseHdr are dropped here, so HDR sources get neither bundle metrics
        // nor Data entries, and no computation is queued for them.
        var descriptors = HeightmapMetricConvention.DescribeBundle(bundle)
            .Where(descriptor => !descriptor.UseHdr)
            .ToList();
        if (descriptors.Count == 0) return null;

        var resultsBySource = new Dictionary<string, IReadOnlyDictionary<string, TopographyResult>>();
        // Awaited sequentially, so a bundle with N sources makes N calls to the topography service
        // on every request that builds a context.
        foreach (var descriptor in descriptors)
            resultsBySource[descriptor.MetricId] = await _topographyService.GetResultsForSource(descriptor.MetricId);
        return new EnrichmentContext(descriptors, resultsBySource);
    }

    /// <summary>
    /// A null input passes through as null. A bundle with no eligible source comes back as the same
    /// instance, so any topography-category metrics it already has are left as they are.
    /// </summary>
    private async Task<MeasurementBundle?> EnrichBundle(MeasurementBundle? bundle)
    {
        if (bundle == null) return null;

        var context = await BuildContext(bundle);
        // Returning early here also skips the stale-metric removal below.
        if (context == null) return bundle;

        // Surface the descriptor metrics for heightmap sources that actually have a
        // cached result in this bundle. Descriptors without any cache rows are
        // suppressed, so no empty columns are shown for them.
        var descriptorMetrics = context.Descriptors
            .Where(descriptor => context.ResultsBySource[descriptor.MetricId].Values.Any(result => result.Values.Count > 0))
            .SelectMany(descriptor => TopographyMetrics.ToMetrics(
                descriptor.MetricId, descriptor.TabLabel, ExtractUnit(descriptor.ValueAxisLabel)))
            .ToList();

        // Nothing to add and no stale topography metrics to remove: keep the bundle as is.
        if (descriptorMetrics.Count == 0)
        {
            // The bundle is copied only when there is something to add or topography-category
            // metrics to replace. An untouched bundle is returned as the same reference.
            if (!bundle.Metrics.Any(metric => metric.Category == "topography"))
                return bundle;
        }

        // The record copy keeps every non-topography metric in its original order and appends the
        // freshly derived ones at the end. Example: metrics [A, T_old, B] with descriptor metrics
        // [T1, T2] become [A, B, T1, T2].
        var enriched = bundle with
        {
            Metrics = [.. bundle.Metrics.Where(metric => metric.Category != "topography"), .. descriptorMetrics],
        };

        return enriched;
    }


    /// <summary>
    /// Replaces the measurement's topography Data entries with the cached results of
    /// each heightmap source. A missing result is queued for computation, but only for
    /// sources whose plot data this measurement actually carries.
    /// </summary>
    private CompactMeasurement EnrichMeasurement(CompactMeasurement measurement, EnrichmentContext context)
    {
        // Existing topography entries are removed first, so an old value can never sit beside a
        // fresh one or outlive a source whose result has gone.
        var data = new List<CompactData>(measurement.Data.Where(entry => !TopographyMetrics.IsTopographyMetricId(entry.MetricId)));
        foreach (var descriptor in context.Descriptors)
        {
            // Rows without an Identifier cannot be matched against the per-source results, which
            // are keyed by identifier. Such rows keep only their non-topography data and never
            // trigger a computation.
            if (measurement.Identifier == null) continue;
            // On a cache hit, the source's entries are appended. On a miss, the queue call is not
            // awaited, so this row is returned without that source's values. Later reads pick them
            // up once the result is cached.
            if (context.ResultsBySource[descriptor.MetricId].TryGetValue(
                    measurement.Identifier, out var sourceResult))
                data.AddRange(TopographyMetrics.ToData(sourceResult));
            else if (HeightmapPredictionSource.CarriesPlotData(measurement, descriptor.MetricId))
                _topographyService.QueueComputation(measurement, descriptor.MetricId);
        }

        // Returns a new record whose Data is the freshly built list. The measurement passed in is
        // not modified.
        return measurement with { Data = data };
    }

    /// <summary>
    /// Takes the text between the last '[' and the last ']'. For example, "Height [mm]" gives
    /// open=7 and close=10, which returns "mm". Null is returned for an empty label, for a label
    /// with no '[', for an empty pair such as "Height []" (close equals open+1), and for a ']' that
    /// comes before the last '['.
    /// </summary>
    private static string? ExtractUnit(string axisLabel)
    {
        if (string.IsNullOrEmpty(axisLabel)) return null;
        var open = axisLabel.LastIndexOf('[');
        var close = axisLabel.LastIndexOf(']');
        if (open < 0 || close <= open + 1) return null;
        return axisLabel[(open + 1)..close];
    }

    /// <summary>
    /// Rows whose value converts to null always come first, in either direction. The remaining rows
    /// follow, ordered by value. Example: values [3, null, 1] sort ascending to [null, 1, 3] and
    /// descending to [null, 3, 1]. LINQ ordering is stable, so equal values keep the order the
    /// inner service returned.
    /// </summary>
    private static IEnumerable<CompactMeasurement> SortByMetricValue(
        List<CompactMeasurement> measurements, string metricId, bool ascending)
    {
        // Each row's value is converted once into a materialized list. Both branches below then
        // filter the same list instead of converting again.
        var rows = measurements
            .Select(measurement => (Measurement: measurement, Value: NumericConversion.ToNullableDouble(measurement.GetDataFor(metricId))))
            .ToList();

        return rows.Where(entry => entry.Value == null).Select(entry => entry.Measurement)
            .Concat(ascending
                ? rows.Where(entry => entry.Value != null).OrderBy(entry => entry.Value!.Value).Select(entry => entry.Measurement)
                : rows.Where(entry => entry.Value != null).OrderByDescending(entry => entry.Value!.Value).Select(entry => entry.Measurement));
    }

    // -------------------------------------------------------------------------
    // Pass-throughs
    // -------------------------------------------------------------------------

    public string VaultId => _inner.VaultId;

    /// <summary>
    /// Reads and writes go directly to the inner service; this wrapper keeps no copy.
    /// </summary>
    public MeasurementComponentMetaTuple? ReferenceMeasurement
    {
        get => _inner.ReferenceMeasurement;
        set => _inner.ReferenceMeasurement = value;
    }

    public Task Initialize() => _inner.Initialize();

    public Task<(Stream stream, string fileName)> PickFile() => _inner.PickFile();

    /// <summary>
    /// The bundle list is returned without enrichment. Only the single-bundle read below adds
    /// topography metrics.
    /// </summary>
    public Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles()
        => _inner.GetMeasurementBundles();

    public async Task<MeasurementBundle?> GetMeasurementBundle(string id)
    {
        // The inner result is enriched here, so a missing bundle stays null and a bundle without
        // heightmap sources comes back unchanged.
        var bundle = await _inner.GetMeasurementBundle(id);
        return await EnrichBundle(bundle);
    }

    public Task<string> CreateMeasurementBundle(string name)
        => _inner.CreateMeasurementBundle(name);

    /// <summary>
    /// A bundle obtained from GetMeasurementBundle may carry added metrics, so it goes through
    /// StripVirtualMetrics before the inner service writes it.
    /// </summary>
    public Task UpdateMeasurementBundle(MeasurementBundle bundle)
        => _inner.UpdateMeasurementBundle(TopographyMetrics.StripVirtualMetrics(bundle));

    public Task DeleteMeasurementBundle(string id)
        => _inner.DeleteMeasurementBundle(id);

    public Task DeleteMeasurementBundle(string id, IProgress<(int Done, int Total)>? progress)
        => _inner.DeleteMeasurementBundle(id, progress);

    public Task<string> ImportMeasurementComponentMetaTuples(
        IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        string name,
        CancellationToken cancellationToken,
        Action<double>? progressCallback)
        => _inner.ImportMeasurementComponentMetaTuples(metaTuples, name, cancellationToken, progressCallback);

    public Task<string> AppendMeasurementTuples(
        string name,
        IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        CancellationToken cancellationToken,
        string? existingBundleId = null)
        => _inner.AppendMeasurementTuples(name, metaTuples, cancellationToken, existingBundleId);

    public Task<string> ImportRaa(
        string name,
        Stream file,
        CancellationToken cancellationToken,
        Action<double>? progressCallback,
        string? existingBundleId = null)
        => _inner.ImportRaa(name, file, cancellationToken, progressCallback, existingBundleId);

    /// <summary>
    /// Custom add/remove accessors hand the delegate straight to the inner event, so this wrapper
    /// never raises the event itself.
    /// </summary>
    public event EventHandler<string>? BundleMeasurementsChanged
    {
        add => _inner.BundleMeasurementsChanged += value;
        remove => _inner.BundleMeasurementsChanged -= value;
    }

    public Task<string?> GetOrCreateManagedBundle(string managedBy, string name)
        => _inner.GetOrCreateManagedBundle(managedBy, name);

    public Task SyncMeasurementTuples(string bundleId, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken)
        => _inner.SyncMeasurementTuples(bundleId, metaTuples, cancellationToken);

    public Task<IReadOnlyCollection<string>> GetMeasurementSourceIdentifiers(string bundleId)
        => _inner.GetMeasurementSourceIdentifiers(bundleId);

    public void NotifyBundleMeasurementsChanged(string bundleId) => _inner.NotifyBundleMeasurementsChanged(bundleId);

    public Task<HarvestedStoreResult> StoreHarvested(string bundleId, MeasurementComponentMetaTuple tuple, HarvestStoreOptions options, CancellationToken cancellationToken)
        => _inner.StoreHarvested(bundleId, tuple, options, cancellationToken);

    public Task<IReadOnlySet<string>> ApplyHarvestedChanges(string bundleId, string harvestName, IReadOnlyList<ReimportConflict> conflicts, IReadOnlySet<string> partial, Func<string, Task<MeasurementComponentMetaTuple?>> load, CancellationToken cancellationToken)
        => _inner.ApplyHarvestedChanges(bundleId, harvestName, conflicts, partial, load, cancellationToken);

    public Task<bool> RenameMeasurementBySourceIdentifier(string bundleId, string sourceIdentifier, string name, IReadOnlyDictionary<string, string>? texts = null)
        => _inner.RenameMeasurementBySourceIdentifier(bundleId, sourceIdentifier, name, texts);

    public Task<int> SetMeasurementText(string bundleId, IReadOnlyCollection<string> measurementIds, string field, string value)
        => _inner.SetMeasurementText(bundleId, measurementIds, field, value);

    public Task<IReadOnlyDictionary<string, string>> GetSourceIdentifiers(IReadOnlyCollection<string> measurementIds)
        => _inner.GetSourceIdentifiers(measurementIds);

    /// <summary>
    /// The bundle is forwarded exactly as the caller passes it, whether or not it was enriched.
    /// </summary>
    public Task<IReadOnlyDictionary<string, int>> CountFieldValues(MeasurementBundle bundle, string fieldKey, IReadOnlyCollection<CompactFieldFilter>? filters = null, CancellationToken cancellationToken = default)
        => _inner.CountFieldValues(bundle, fieldKey, filters, cancellationToken);

    public IReadOnlyList<string> TakeImportProblems(string bundleId) => _inner.TakeImportProblems(bundleId);

    public Task<string?> GetBundleIdOfMeasurement(string measurementId) => _inner.GetBundleIdOfMeasurement(measurementId);

    public Task<int> DeleteMeasurementsBySourceIdentifiers(string bundleId, IReadOnlyCollection<string> sourceIdentifiers)
        => _inner.DeleteMeasurementsBySourceIdentifiers(bundleId, sourceIdentifiers);

    public Task<int> DeleteMeasurementsNotIn(string bundleId, IReadOnlyCollection<string> keepSourceIdentifiers)
        => _inner.DeleteMeasurementsNotIn(bundleId, keepSourceIdentifiers);

    public Task<int> DeleteMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds)
        => _inner.DeleteMeasurements(bundleId, measurementIds);

    public Task<int> CopyMeasurementsToBundle(string targetBundleId, IReadOnlyCollection<string> measurementIds, CancellationToken cancellationToken = default)
        => _inner.CopyMeasurementsToBundle(targetBundleId, measurementIds, cancellationToken);

    public Task<bool> CanImportWithPorters()
        => _inner.CanImportWithPorters();

    public Task<bool> CanImport(string fileName)
        => _inner.CanImport(fileName);

    public Task<IReadOnlyCollection<string>> GetImportableExtensions()
        => _inner.GetImportableExtensions();

    public Task<Zalralix.Services.Open.ImportDescription> DescribeImport(string path, CancellationToken cancellationToken = default)
        => _inner.DescribeImport(path, cancellationToken);

    public Task<string> ImportPath(string path, string importerId, CancellationToken cancellationToken, Action<double>? progressCallback, string? existingBundleId = null)
        => _inner.ImportPath(path, importerId, cancellationToken, progressCallback, existingBundleId);

    public Task<(string? BundleId, string? FileName)> ImportWithPorterChoice(CancellationToken cancellationToken, Action<double>? progressCallback)
        => _inner.ImportWithPorterChoice(cancellationToken, progressCallback);

    /// <summary>
    /// Counts, id lists and distinct values are all answered by the inner service. Filters here do
    /// not see topography data.
    /// </summary>
    public Task<int> GetMeasurementCount(MeasurementBundle? bundle, CancellationToken cancellationToken = default, IReadOnlyCollection<CompactFieldFilter>? filters = null)
        => _inner.GetMeasurementCount(bundle, cancellationToken, filters);

    public Task<List<string>> GetMeasurementIds(MeasurementBundle? bundle, CancellationToken cancellationToken = default, IReadOnlyCollection<CompactFieldFilter>? filters = null)
        => _inner.GetMeasurementIds(bundle, cancellationToken, filters);

    public Task<DistinctFieldValues> GetDistinctFieldValues(MeasurementBundle? bundle, string fieldKey, int limit = 1000, CancellationToken cancellationToken = default)
        => _inner.GetDistinctFieldValues(bundle, fieldKey, limit, cancellationToken);

    public IReadOnlyDictionary<string, IReadOnlyList<Jalsavo.DataVault.Entities.Business.Categories.CategoryInstance>>? TakeImportCategorySummary(string bundleId)
        => _inner.TakeImportCategorySummary(bundleId);

    /// <summary>
    /// Returns rows one page at a time. Each row is enriched when the bundle has heightmap sources,
    /// and topography columns are sorted in memory.
    /// </summary>
    public async IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(
        MeasurementBundle bundle,
        string? sortByColumnId,
        bool ascending = true,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default,
        int skip = 0,
        int limit = 200,
        IReadOnlyCollection<CompactFieldFilter>? filters = null)
    {
        // Built once, before any row is read, and shared by every row in this enumeration.
        var enrichmentContext = await BuildContext(bundle);

        // Heightmap (source-native) metrics carry their sort value inside the per-
        // measurement Data the disk query cannot read, so sorting by one of them
        // needs every filtered row enriched before ordering. A bundle with no
        // heightmap sources at all (context == null) keeps the database-side order,
        // skip and limit untouched.
        if (enrichmentContext != null && TopographyMetrics.IsTopographyMetricId(sortByColumnId))
        {
            // In-memory path. It asks the inner service for every filtered row (no sort column,
            // skip 0, limit int.MaxValue) and enriches each one, so memory and topography lookups
            // grow with the full filtered row count, not with the page size.
            var enriched = new List<CompactMeasurement>();
            await foreach (var measurement in _inner.GetSortedMeasurements(
                bundle, null, true, cancellationToken, 0, int.MaxValue, filters))
                enriched.Add(EnrichMeasurement(measurement, enrichmentContext));
            // Paging is applied after sorting. Example: with 1000 filtered rows, skip 200 and
            // limit 200, all 1000 rows are enriched and sorted, and rows 201 to 400 of that order
            // are yielded.
            foreach (var measurement in SortByMetricValue(enriched, sortByColumnId!, ascending).Skip(skip).Take(limit))
                yield return measurement;
            yield break;
        }

        // Database-side path. The inner service sorts and pages, and each yielded row is enriched
        // on the fly. This includes a topography sort column when the bundle has no heightmap
        // source, which the inner service then handles itself.
        await foreach (var measurement in _inner.GetSortedMeasurements(bundle, sortByColumnId, ascending, cancellationToken, skip, limit, filters))
            yield return enrichmentContext == null ? measurement : EnrichMeasurement(measurement, enrichmentContext);
    }

    /// <summary>
    /// A missing measurement returns null. A missing bundle returns the raw measurement without
    /// enrichment.
    /// </summary>
    public async Task<CompactMeasurement?> GetCompactMeasurement(string bundleId, string id)
    {
        var measurement = await _inner.GetCompactMeasurement(bundleId, id);
        if (measurement == null) return null;

        // The bundle is read from the inner service directly, because BuildContext only needs its
        // heightmap descriptors, not the enriched metric list.
        var bundle = await _inner.GetMeasurementBundle(bundleId);
        if (bundle == null) return measurement;

        var context = await BuildContext(bundle);
        // The same per-row enrichment as the sorted listing, including queuing a computation for
        // sources with no cached result.
        return context == null ? measurement : EnrichMeasurement(measurement, context);
    }

    /// <summary>
    /// Component, file and timestamp lookups are forwarded unchanged and carry no topography data.
    /// </summary>
    public Task<MeasurementComponent?> GetMeasurementComponent(string id)
        => _inner.GetMeasurementComponent(id);

    /// <summary>
    /// Opening a bundle is delegated as is. Any later reads that come back through this wrapper are
    /// enriched again.
    /// </summary>
    public Task OpenMeasurement(string bundleId, string? title = null, object? ownerWindow = null, bool replaceMainWindow = true, string? selectMeasurementId = null)
        => _inner.OpenMeasurement(bundleId, title, ownerWindow, replaceMainWindow, selectMeasurementId);

    public Task<string?> GetNameOfBundle(string bundleId)
        => _inner.GetNameOfBundle(bundleId);

    public Task<byte[]?> LoadFile(string fileIdentifier)
        => _inner.LoadFile(fileIdentifier);

    public Task<DateTimeOffset?> GetMeasurementTimestamp(string measurementId)
        => _inner.GetMeasurementTimestamp(measurementId);
}
