/*
 * Wraps another IMeasurementService and forwards almost every call to it unchanged, adding Image
 * Lab recipe results on the way out. When the image recipe database has activations for a bundle,
 * reading that bundle swaps its "imagelab" metrics for metrics built from each activation. Reading
 * measurements swaps their Image Lab data entries for values taken from the stored results of each
 * activation. Updates go through ImageLabMetrics.StripVirtualMetrics before reaching the inner
 * service. Sorting by an Image Lab metric loads the whole filtered bundle, enriches it, then sorts
 * and pages it in memory.
 */
using System.Runtime.CompilerServices;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Open;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// inner is the wrapped service that does the real work. dbProvider supplies the vault id and the
/// ImageRecipeDb used for activation and result lookups. VaultId below comes from inner, while
/// those lookups use dbProvider.VaultId.
/// </summary>
public class ImageRecipeEnrichingMeasurementService(IMeasurementService inner, IDbProvider dbProvider) : IMeasurementService
{
    public string VaultId => inner.VaultId;
    public MeasurementComponentMetaTuple? ReferenceMeasurement
    {
        get => inner.ReferenceMeasurement;
        set => inner.ReferenceMeasurement = value;
    }

    public Task Initialize() => inner.Initialize();
    public Task<(Stream stream, string fileName)> PickFile() => inner.PickFile();
    public Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles() => inner.GetMeasurementBundles();

    /// <summary>
    /// A null bundle from inner stays null, because EnrichBundle returns null for null input.
    /// </summary>
    public async Task<MeasurementBundle?> GetMeasurementBundle(string id)
    {
        var m = await inner.GetMeasurementBundle(id);
        return await EnrichBundle(m);
    }

    public Task<string?> CreateMeasurementBundle(string name) => inner.CreateMeasurementBundle(name);

    /// <summary>
    /// Bundles returned by GetMeasurementBundle may carry generated Image Lab metrics, so the
    /// bundle is passed through StripVirtualMetrics before the inner update.
    /// </summary>
    public Task UpdateMeasurementBundle(MeasurementBundle bundle) =>
        inner.UpdateMeasurementBundle(ImageLabMetrics.StripVirtualMetrics(bundle));

    public Task DeleteMeasurementBundle(string id) => inner.DeleteMeasurementBundle(id);

    public Task DeleteMeasurementBundle(string id, IProgress<(int Done, int Total)>? progress) =>
        inner.DeleteMeasurementBundle(id, progress);

    public Task<string> ImportMeasurementComponentMetaTuples(IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        string? name, CancellationToken cancellationToken,
        Action<double> progressCallback) =>
        inner.ImportMeasurementComponentMetaTuples(metaTuples, name, cancellationToken, progressCallback);

    public Task<string> AppendMeasurementTuples(string? name, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        CancellationToken cancellationToken, string? existingBundleId = null) =>
        inner.AppendMeasurementTuples(name, metaTuples, cancellationToken, existingBundleId);

    public Task<string> ImportRaa(string name, Stream file, CancellationToken cancellationToken,
        Action<double> progressCallback, string? existingBundleId = null) =>
        inner.ImportRaa(name, file, cancellationToken, progressCallback, existingBundleId);

    /// <summary>
    /// Handlers are attached directly to the inner service's event, so any event raised carries
    /// inner as its sender.
    /// </summary>
    public event EventHandler<string>? BundleMeasurementsChanged
    {
        add => inner.BundleMeasurementsChanged += value;
        remove => inner.BundleMeasurementsChanged -= value;
    }

    public Task<string?> GetOrCreateManagedBundle(string managedBy, string? name) =>
        inner.GetOrCreateManagedBundle(managedBy, name);

    public Task SyncMeasurementTuples(string bundleId, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        CancellationToken cancellationToken) =>
        inner.SyncMeasurementTuples(bundleId, metaTuples, cancellationToken);

    public Task<IReadOnlyCollection<string>> GetMeasurementSourceIdentifiers(string bundleId) =>
        inner.GetMeasurementSourceIdentifiers(bundleId);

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

    public Task<int> DeleteMeasurementsBySourceIdentifiers(string bundleId, IReadOnlyCollection<string> sourceIdentifiers) =>
        inner.DeleteMeasurementsBySourceIdentifiers(bundleId, sourceIdentifiers);

    public Task<int> DeleteMeasurementsNotIn(string bundleId, IReadOnlyCollection<string> keepSourceIdentifiers) =>
        inner.DeleteMeasurementsNotIn(bundleId, keepSourceIdentifiers);

    public Task<int> DeleteMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds) =>
        inner.DeleteMeasurements(bundleId, measurementIds);

    public Task<int> CopyMeasurementsToBundle(string targetBundleId, IReadOnlyCollection<string> measurementIds,
        CancellationToken cancellationToken = default) =>
        inner.CopyMeasurementsToBundle(targetBundleId, measurementIds, cancellationToken);

    public Task<bool> CanImportWithPorters() => inner.CanImportWithPorters();
    public Task<bool> CanImport(string fileName) => inner.CanImport(fileName);
    public Task<IReadOnlyCollection<string>> GetImportableExtensions() => inner.GetImportableExtensions();

    public Task<ImportDescription?> DescribeImport(string path, CancellationToken cancellationToken = default) =>
        inner.DescribeImport(path, cancellationToken);

    public Task<string> ImportPath(string path, string importerId, CancellationToken cancellationToken,
        Action<double> progressCallback, string? existingBundleId = null) =>
        inner.ImportPath(path, importerId, cancellationToken, progressCallback, existingBundleId);

    public Task<(string? BundleId, string? FileName)> ImportWithPorterChoice(CancellationToken cancellationToken,
        Action<double> progressCallback) =>
        inner.ImportWithPorterChoice(cancellationToken, progressCallback);

    public Task<int> GetMeasurementCount(MeasurementBundle bundle, CancellationToken cancellationToken = default,
        IReadOnlyCollection<CompactFieldFilter>? filters = null) =>
        inner.GetMeasurementCount(bundle, cancellationToken, filters);

    public Task<List<string>> GetMeasurementIds(MeasurementBundle bundle, CancellationToken cancellationToken = default,
        IReadOnlyCollection<CompactFieldFilter>? filters = null) =>
        inner.GetMeasurementIds(bundle, cancellationToken, filters);

    public Task<DistinctFieldValues> GetDistinctFieldValues(MeasurementBundle bundle, string fieldKey, int limit = 1000,
        CancellationToken cancellationToken = default) =>
        inner.GetDistinctFieldValues(bundle, fieldKey, limit, cancellationToken);

    public IReadOnlyDictionary<string, IReadOnlyList<Jalsavo.DataVault.Entities.Business.Categories.CategoryInstance>>?
        TakeImportCategorySummary(string bundleId) =>
        inner.TakeImportCategorySummary(bundleId);

    /// <summary>
    /// Chooses one of three paths: no activations gives plain pass-through, a sortable column is
    /// paged by inner and then enriched, and an Image Lab column is sorted in memory.
    /// </summary>
    public async IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(
        MeasurementBundle bundle, string sortByColumnId,
        bool ascending = true,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        int skip = 0, int limit = 200,
        IReadOnlyCollection<CompactFieldFilter>? filters = null)
    {
        // The context is rebuilt on every call, which queries activations and all of their results
        // each time a page is requested.
        var context = await BuildContext(bundle);
        if (context is null)
        {
            // A null context means the bundle has no activations, so results are yielded exactly
            // as inner returns them, with no enrichment.
            await foreach (var plain in inner.GetSortedMeasurements(bundle, sortByColumnId, ascending,
                                cancellationToken: cancellationToken, skip: skip, limit: limit, filters: filters))
                yield return plain;
            yield break;
        }

        if (!ImageLabMetrics.IsImageLabMetricId(sortByColumnId))
        {
            // DB-sortable metric — fetch only the requested page.
            await foreach (var measurement in inner.GetSortedMeasurements(bundle, sortByColumnId, ascending,
                                cancellationToken: cancellationToken, skip: skip, limit: limit, filters: filters))
            {
                // Inner already applied skip and limit, so only the requested page is enriched.
                yield return EnrichMeasurement(measurement, context);
            }

            yield break;
        }

        // Virtual Image Lab sort key: enrich every measurement and sort the bundle-bounded
        // result in memory, then page.
        var all = new List<CompactMeasurement>();
        // Inner is asked for every filtered measurement, from skip 0 up to int.MaxValue, with a
        // null sort column. Its order does not matter because the list is re-sorted below. Memory
        // use grows with the size of the filtered bundle.
        await foreach (var measurement in inner.GetSortedMeasurements(bundle, sortByColumnId: null!, ascending: true,
                            cancellationToken: cancellationToken, skip: 0, limit: int.MaxValue, filters: filters))
            all.Add(EnrichMeasurement(measurement, context));

        // Paging happens after the sort. With 450 measurements, skip 200 and limit 200 yield
        // sorted items 201 to 400.
        foreach (var measurement in SortByMetricValue(all, sortByColumnId, ascending).Skip(skip).Take(limit))
            yield return measurement;
    }

    /// <summary>
    /// Loads the bundle again from inner only to find its activations. If the bundle is missing or
    /// has no activations, the measurement is returned unenriched.
    /// </summary>
    public async Task<CompactMeasurement?> GetCompactMeasurement(string bundleId, string id)
    {
        var measurement = await inner.GetCompactMeasurement(bundleId, id);
        if (measurement is null)
            return null;

        var bundle = await inner.GetMeasurementBundle(bundleId);
        if (bundle is null)
            return measurement;

        var context = await BuildContext(bundle);
        return context is null ? measurement : EnrichMeasurement(measurement, context);
    }

    public Task<MeasurementComponent?> GetMeasurementComponent(string id) => inner.GetMeasurementComponent(id);

    public Task OpenMeasurement(string bundleId, string? title = null, object? ownerWindow = null,
        bool replaceMainWindow = true, string? selectMeasurementId = null) =>
        inner.OpenMeasurement(bundleId, title, ownerWindow, replaceMainWindow, selectMeasurementId);

    public Task<string?> GetNameOfBundle(string bundleId) => inner.GetNameOfBundle(bundleId);
    public Task<byte[]> LoadFile(string fileIdentifier) => inner.LoadFile(fileIdentifier);
    public Task<DateTimeOffset?> GetMeasurementTimestamp(string measurementId) => inner.GetMeasurementTimestamp(measurementId);

    /// <summary>
    /// Returns null when there are no activations, which callers read as "no enrichment". Results
    /// are keyed first by activation identifier, then by measurement identifier.
    /// </summary>
    private async Task<EnrichmentContext?> BuildContext(MeasurementBundle bundle)
    {
        var activations = await GetActivations(bundle.Identifier);
        if (activations.Count == 0)
            return null;

        var resultsByActivation = new Dictionary<string, Dictionary<string, ImageRecipeResult>>();
        // Activations with a null Identifier stay in the list but get no results entry.
        // EnrichMeasurement skips them before it looks up results.
        foreach (var activation in activations.Where(activation => activation.Identifier is not null))
        {
            // One database query per activation. A repeated identifier overwrites the earlier
            // entry.
            resultsByActivation[activation.Identifier!] = await dbProvider.ImageRecipeDb
                .GetResultsForActivation(dbProvider.VaultId!, activation.Identifier!);
        }

        return new EnrichmentContext(activations, resultsByActivation);
    }

    /// <summary>
    /// Returns an empty list when either the bundle id or dbProvider.VaultId is null, so callers
    /// then skip enrichment.
    /// </summary>
    private async Task<List<ImageRecipeActivation>> GetActivations(string? bundleId) =>
        bundleId is null || dbProvider.VaultId is null
            ? []
            : await dbProvider.ImageRecipeDb.GetActivations(dbProvider.VaultId, bundleId);

    private async Task<MeasurementBundle?> EnrichBundle(MeasurementBundle? bundle)
    {
        if (bundle is null)
            return null;
        var activations = await GetActivations(bundle.Identifier);
        if (activations.Count == 0)
            return bundle;

        // The record with-expression makes a shallow copy, so the bundle object from inner keeps
        // its own Metrics; the copy gets a new list.
        var enriched = bundle with { };
        var metrics = new List<Schema.Metric>();
        // Existing "imagelab" metrics are dropped so they are not duplicated by the freshly built
        // ones. Metrics from the bundle come first, followed by activation metrics in activation
        // order.
        metrics.AddRange(bundle.Metrics.Where(metric => metric.Category != "imagelab"));
        metrics.AddRange(activations.SelectMany(ImageLabMetrics.ToMetrics));
        enriched.Metrics = metrics;
        return enriched;
    }

    /// <summary>
    /// Returns a copy whose Data holds the original non-Image Lab entries plus one set of entries
    /// per activation that has a result for this measurement.
    /// </summary>
    private static CompactMeasurement EnrichMeasurement(CompactMeasurement measurement, EnrichmentContext context)
    {
        // Old Image Lab entries are removed first. A measurement with no result in any activation
        // therefore ends up with no Image Lab data at all.
        var data = new List<CompactData>(measurement.Data.Where(entry => !ImageLabMetrics.IsImageLabMetricId(entry.MetricId)));

        foreach (var activation in context.Activations)
        {
            if (activation.Identifier is null || measurement.Identifier is null)
                continue;
            // Indexing ResultsByActivation directly is safe here, because BuildContext added an
            // entry for every activation with a non-null Identifier.
            if (!context.ResultsByActivation[activation.Identifier].TryGetValue(measurement.Identifier, out var result))
                continue;

            data.AddRange(ImageLabMetrics.ToData(activation, result));
        }

        return measurement with
        {
            Data = data
        };
    }

    /// <summary>
    /// Measurements whose value does not convert to a number go last in either direction. For
    /// values 3, null and 1, ascending gives 1, 3, null and descending gives 3, 1, null.
    /// </summary>
    private static IEnumerable<CompactMeasurement> SortByMetricValue(List<CompactMeasurement> measurements,
        string metricId, bool ascending)
    {
        // ToList makes each value get converted once per measurement, rather than again for every
        // enumeration below.
        var withValues = measurements
            .Select(measurement => (measurement, value: NumericConversion.ToNullableDouble(measurement.GetDataFor(metricId))))
            .ToList();
        var valued = withValues.Where(entry => entry.value is not null);
        // OrderBy and OrderByDescending are stable, so equal values keep the order the list had on
        // input.
        var ordered = ascending ? valued.OrderBy(entry => entry.value) : valued.OrderByDescending(entry => entry.value);

        return ordered.Concat(withValues.Where(entry => entry.value is null)).Select(entry => entry.measurement);
    }

    /// <summary>
    /// Built once per call by BuildContext and shared by every EnrichMeasurement call on that page
    /// or bundle.
    /// </summary>
    private sealed record EnrichmentContext(
        List<ImageRecipeActivation> Activations,
        Dictionary<string, Dictionary<string, ImageRecipeResult>> ResultsByActivation);
}
