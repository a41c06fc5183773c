/*
 * Wraps another IMeasurementService and forwards nearly every call to it unchanged, adding
 * analysis extension outputs only on the read paths GetMeasurementBundle, GetSortedMeasurements
 * and GetCompactMeasurement. On those paths BuildContext gives the active extension groups for the
 * bundle, or null. EnrichBundle adds the groups' outputs as bundle metrics, and EnrichMeasurement
 * removes stored extension data and then overlays each group's values, taken from a bundle run,
 * computed at once, or queued. On the write path, UpdateMeasurementBundle strips extension metrics
 * before passing the bundle on. ResolveReferences builds metric-value maps tagged with a geometry,
 * and EnrichmentContext.ReferenceFor chooses one of them per measurement.
 */
using System.Runtime.CompilerServices;
using Zalralix.Analysis;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Analysis;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Extensions;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SolneLia.Business.Colour;
using Schema;

namespace Zalralix.NativeCore.Services.Analysis;

/// <summary>
/// Decorates the measurement service with analysis extension outputs, overlaid at read time. The computed
/// values are never written to the storage - the extension metrics are stripped off anything written.<br />
/// The active references of a bundle are resolved for the extensions, so a measurement can be scored
/// against the reference matching its geometry.
/// </summary>
public partial class ExtensionEnrichingMeasurementService : IMeasurementService
{
    /// <summary>
    /// The wrapped service. Every stored read, write and event goes to it, and this class keeps no
    /// measurement state of its own.
    /// </summary>
    private IMeasurementService inner;
    private IExtensionRegistry registry;
    private IExtensionService extensionService;
    /// <summary>
    /// Optional. When it is null, ResolveReferences returns an empty list and extensions are
    /// computed with no reference.
    /// </summary>
    private Func<MeasurementBundle, Task<IReadOnlyList<TableReference>>> activeReferences;

    /// <summary>
    /// No argument is checked for null here. The reference delegate is the only optional one, and
    /// the other three are used without guards on the enrichment paths.
    /// </summary>
    public ExtensionEnrichingMeasurementService(IMeasurementService inner, IExtensionRegistry registry, IExtensionService extensionService, Func<MeasurementBundle, Task<IReadOnlyList<TableReference>>> activeReferences = null)
    {
        this.inner = inner;
        this.registry = registry;
        this.extensionService = extensionService;
        this.activeReferences = activeReferences;
    }

    /// <summary>
    /// The single-reference arrangement: one active reference per bundle, by delegate - lifted into the set form.
    /// </summary>
    public ExtensionEnrichingMeasurementService(IMeasurementService inner, IExtensionRegistry registry, IExtensionService extensionService, Func<MeasurementBundle, Task<TableReference>> activeReference)
        : this(inner, registry, extensionService, async bundle =>
        {
            // The single-reference delegate is awaited per call, so its result is never cached
            // across bundles.
            var reference = await activeReference(bundle);
            // A null reference becomes an empty array rather than a one-element array holding
            // null. The resolver loop therefore sees zero or one references and never a null
            // entry.
            return reference == null ? Array.Empty<TableReference>() : new[] { reference };
        })
    { }

    public string VaultId => inner.VaultId;

    public MeasurementComponentMetaTuple ReferenceMeasurement
    {
        get => inner.ReferenceMeasurement;
        // The setter writes straight through, so the value lives only in the wrapped service.
        set => inner.ReferenceMeasurement = value;
    }

    public Task Initialize() => inner.Initialize();

    public Task<(Stream stream, string fileName)> PickFile() => inner.PickFile();

    /// <summary>
    /// Unlike GetMeasurementBundle, the listed bundles are returned as the wrapped service gives
    /// them, without passing through EnrichBundle.
    /// </summary>
    public Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles() => inner.GetMeasurementBundles();

    public async Task<MeasurementBundle> GetMeasurementBundle(string id)
    {
        var bundle = await inner.GetMeasurementBundle(id);
        // EnrichBundle handles a null bundle by returning null, so a missing id still yields null
        // here.
        return await EnrichBundle(bundle);
    }

    public Task<string> CreateMeasurementBundle(string name) => inner.CreateMeasurementBundle(name);

    /// <summary>
    /// Extension metrics are removed before the write, so columns added by EnrichBundle on read
    /// never reach storage even when a caller saves an enriched bundle.
    /// </summary>
    public Task UpdateMeasurementBundle(MeasurementBundle bundle) => inner.UpdateMeasurementBundle(registry.StripExtensionMetrics(bundle));

    public Task DeleteMeasurementBundle(string id) => inner.DeleteMeasurementBundle(id);
    public Task DeleteMeasurementBundle(string id, IProgress<(int Done, int Total)>? progress) => inner.DeleteMeasurementBundle(id, progress);

    public Task<string> ImportMeasurementComponentMetaTuples(IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, string name, CancellationToken cancellationToken, Action<double> progressCallback) => inner.ImportMeasurementComponentMetaTuples(metaTuples, name, cancellationToken, progressCallback);

    public Task<string> AppendMeasurementTuples(string name, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken, string existingBundleId = null) => inner.AppendMeasurementTuples(name, metaTuples, cancellationToken, existingBundleId);

    public Task<string> ImportRaa(string name, Stream file, CancellationToken cancellationToken, Action<double> progressCallback, string existingBundleId = null) => inner.ImportRaa(name, file, cancellationToken, progressCallback, existingBundleId);

    public event EventHandler<string> BundleMeasurementsChanged
    {
        // Handlers attach to the wrapped service's event, so the sender they receive is whatever
        // that service passes when it raises it.
        add => inner.BundleMeasurementsChanged += value;
        remove => inner.BundleMeasurementsChanged -= value;
    }

    public void NotifyBundleMeasurementsChanged(string bundleId) => inner.NotifyBundleMeasurementsChanged(bundleId);

    public Task<string> GetOrCreateManagedBundle(string managedBy, string name) => inner.GetOrCreateManagedBundle(managedBy, name);

    public Task SyncMeasurementTuples(string bundleId, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken) => inner.SyncMeasurementTuples(bundleId, metaTuples, cancellationToken);

    public Task<HarvestedStoreResult> StoreHarvested(string bundleId, MeasurementComponentMetaTuple tuple, HarvestStoreOptions options, CancellationToken cancellationToken) => inner.StoreHarvested(bundleId, tuple, options, cancellationToken);

    public Task<IReadOnlySet<string>> ApplyHarvestedChanges(string bundleId, string harvestName, IReadOnlyList<ReimportConflict> conflicts, IReadOnlySet<string> partial, Func<string, Task<MeasurementComponentMetaTuple>> load, CancellationToken cancellationToken) => inner.ApplyHarvestedChanges(bundleId, harvestName, conflicts, partial, load, cancellationToken);

    public Task<IReadOnlyCollection<string>> GetMeasurementSourceIdentifiers(string bundleId) => inner.GetMeasurementSourceIdentifiers(bundleId);

    public Task<int> DeleteMeasurementsBySourceIdentifiers(string bundleId, IReadOnlyCollection<string> sourceIdentifiers) => inner.DeleteMeasurementsBySourceIdentifiers(bundleId, sourceIdentifiers);

    public Task<int> DeleteMeasurementsNotIn(string bundleId, IReadOnlyCollection<string> keepSourceIdentifiers) => inner.DeleteMeasurementsNotIn(bundleId, keepSourceIdentifiers);

    public Task<int> DeleteMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds) => inner.DeleteMeasurements(bundleId, measurementIds);

    public Task<bool> RenameMeasurementBySourceIdentifier(string bundleId, string sourceIdentifier, string name, IReadOnlyDictionary<string, string> texts = null) => inner.RenameMeasurementBySourceIdentifier(bundleId, sourceIdentifier, name, texts);

    public Task<int> SetMeasurementText(string bundleId, IReadOnlyCollection<string> measurementIds, string field, string value) => inner.SetMeasurementText(bundleId, measurementIds, field, value);

    public Task<int> CopyMeasurementsToBundle(string targetBundleId, IReadOnlyCollection<string> measurementIds, CancellationToken cancellationToken = default) => inner.CopyMeasurementsToBundle(targetBundleId, measurementIds, cancellationToken);

    public Task<bool> CanImportWithPorters() => inner.CanImportWithPorters();

    public Task<bool> CanImport(string fileName) => inner.CanImport(fileName);

    public Task<IReadOnlyCollection<string>> GetImportableExtensions() => inner.GetImportableExtensions();

    public Task<Zalralix.Services.Open.ImportDescription> DescribeImport(string path, CancellationToken cancellationToken = default) => inner.DescribeImport(path, cancellationToken);

    public Task<string> ImportPath(string path, string importerId, CancellationToken cancellationToken, Action<double> progressCallback, string existingBundleId = null) => inner.ImportPath(path, importerId, cancellationToken, progressCallback, existingBundleId);

    public Task<IReadOnlyDictionary<string, string>> GetSourceIdentifiers(IReadOnlyCollection<string> measurementIds) => inner.GetSourceIdentifiers(measurementIds);

    public Task<(string? BundleId, string? FileName)> ImportWithPorterChoice(CancellationToken cancellationToken, Action<double> progressCallback) => inner.ImportWithPorterChoice(cancellationToken, progressCallback);

    public Task<int> GetMeasurementCount(MeasurementBundle bundle, CancellationToken cancellationToken = default, IReadOnlyCollection<CompactFieldFilter> filters = null) => inner.GetMeasurementCount(bundle, cancellationToken, filters);

    public Task<List<string>> GetMeasurementIds(MeasurementBundle bundle, CancellationToken cancellationToken = default, IReadOnlyCollection<CompactFieldFilter> filters = null) => inner.GetMeasurementIds(bundle, cancellationToken, filters);

    public Task<IReadOnlyDictionary<string, int>> CountFieldValues(MeasurementBundle bundle, string fieldKey, IReadOnlyCollection<CompactFieldFilter> filters = null, CancellationToken cancellationToken = default) => inner.CountFieldValues(bundle, fieldKey, filters, cancellationToken);

    public Task<DistinctFieldValues> GetDistinctFieldValues(MeasurementBundle bundle, string fieldKey, int limit = 1000, CancellationToken cancellationToken = default) => inner.GetDistinctFieldValues(bundle, fieldKey, limit, cancellationToken);

    public IReadOnlyDictionary<string, IReadOnlyList<Jalsavo.DataVault.Entities.Business.Categories.CategoryInstance>> TakeImportCategorySummary(string bundleId) => inner.TakeImportCategorySummary(bundleId);

    public IReadOnlyList<string> TakeImportProblems(string bundleId) => inner.TakeImportProblems(bundleId);

    public async IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(MeasurementBundle bundle, string sortByColumnId, bool ascending = true, [EnumeratorCancellation] CancellationToken cancellationToken = default, int skip = 0, int limit = 200, IReadOnlyCollection<CompactFieldFilter> filters = null)
    {
        // The context is built once per listing call and shared by every measurement of the page
        // or of the full scan.
        var context = await BuildContext(bundle);

        if (context == null)
        {
            // No active extensions - nothing to overlay or to sort by an extension metric.
            await foreach (var measurement in inner.GetSortedMeasurements(bundle, sortByColumnId, ascending, cancellationToken, skip, limit, filters))
            {
                // Even with no active extensions, stored extension data is removed so that stale
                // computed values never show.
                yield return StripExtensionData(measurement);
            }
            yield break;
        }

        // The branch depends only on whether the sort column is an extension metric id. A null or
        // data column takes the streaming path.
        if (registry.IsExtensionMetricId(sortByColumnId))
        {
            // An extension metric is not in the file - it is computed. So compute it for all MEASUREMENTS,
            // sort over them by the extension output, and then cut the wanted page out of that order.
            var enriched = new List<CompactMeasurement>();
            // The inner listing is asked for every filtered measurement in storage order, with no
            // sort column, skip 0 and limit int.MaxValue, because the order only exists after
            // enrichment. For example, skip 200 and limit 200 over 1000 measurements enriches all
            // 1000, sorts them, and yields items 201 to 400.
            await foreach (var measurement in inner.GetSortedMeasurements(bundle, null, true, cancellationToken, 0, int.MaxValue, filters))
            {
                enriched.Add(await EnrichMeasurement(measurement, context, cancellationToken));
            }

            // Paging is applied after sorting, so skip and limit index the enriched order rather
            // than storage order.
            foreach (var measurement in SortByMetricValue(enriched, sortByColumnId, ascending).Skip(skip).Take(limit))
            {
                yield return measurement;
            }
        }
        else
        {
            // A data column of the file - the underlying, file-backed listing applies; the measurements
            // are streamed through and overlaid, so nothing is materialized as a whole.
            await foreach (var measurement in inner.GetSortedMeasurements(bundle, sortByColumnId, ascending, cancellationToken, skip, limit, filters))
            {
                // Only the requested page is enriched, one measurement at a time, while the inner
                // service applies sort, skip and limit.
                yield return await EnrichMeasurement(measurement, context, cancellationToken);
            }
        }
    }

    public Task<string> GetBundleIdOfMeasurement(string measurementId) => inner.GetBundleIdOfMeasurement(measurementId);

    public async Task<CompactMeasurement> GetCompactMeasurement(string bundleId, string id)
    {
        // The measurement is loaded before its bundle, so an unknown id returns null without
        // loading the bundle.
        var measurement = await inner.GetCompactMeasurement(bundleId, id);

        if (measurement == null)
        {
            return null;
        }

        // The bundle is read from the wrapped service, not through GetMeasurementBundle, so no
        // bundle enrichment is done just to build the context.
        var bundle = await inner.GetMeasurementBundle(bundleId);
        var context = bundle is null ? null : await BuildContext(bundle);

        // This method takes no token, so computation runs with CancellationToken.None. A missing
        // bundle or context still strips stored extension data.
        return context == null ? StripExtensionData(measurement) : await EnrichMeasurement(measurement, context, CancellationToken.None);
    }

    public Task<MeasurementComponent> GetMeasurementComponent(string id) => inner.GetMeasurementComponent(id);

    public Task OpenMeasurement(string bundleId, string title = null, object ownerWindow = null, bool replaceMainWindow = true, string selectMeasurementId = null) => inner.OpenMeasurement(bundleId, title, ownerWindow, replaceMainWindow, selectMeasurementId);

    public Task<string> GetNameOfBundle(string bundleId) => inner.GetNameOfBundle(bundleId);

    public Task<byte[]> LoadFile(string fileIdentifier) => inner.LoadFile(fileIdentifier);

    public Task<DateTimeOffset?> GetMeasurementTimestamp(string measurementId) => inner.GetMeasurementTimestamp(measurementId);

    #region Extension resolution

    /// <summary>
    /// The references of the bundle for the run: each active reference of the bundle (see
    /// <see cref="activeReferences"/>) becomes an extension reference with the geometry it was measured in -
    /// resolved only when an active extension asks for references.
    /// </summary>
    private async Task<IReadOnlyList<ResolvedReference>> ResolveReferences(MeasurementBundle bundle, EnrichmentContext context)
    {
        // Resolution is skipped when there is no delegate, the bundle has no identifier, or no
        // group executes OnRead. All returns true on an empty group list, so an empty context also
        // yields no references.
        if (activeReferences == null || bundle.Identifier == null
            || context.Groups.All(group => group.Active.Extension.Info.Execution != ExtensionExecution.OnRead))
        {
            return Array.Empty<ResolvedReference>();
        }

        // Any failure, including one thrown by the delegate itself, is logged and turned into an
        // empty list, so enrichment still runs without references.
        try
        {
            var resolved = new List<ResolvedReference>();

            foreach (var reference in await activeReferences(bundle))
            {
                var resolvedReference = await ResolveReference(bundle.Identifier, reference, context);
                // References that failed or produced no values come back as null and are left out.
                if (resolvedReference != null)
                {
                    resolved.Add(resolvedReference);
                }
            }

            return resolved;
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Could not resolve the active references of table {BundleId} for the analysis extensions", bundle.Identifier);
            return Array.Empty<ResolvedReference>();
        }
    }

    /// <summary>
    /// One reference of a table - the measured values of the reference measurement, and its targets, also
    /// under their stand-in name in the chosen conditions of the colorimetric extension when there is one.
    /// </summary>
    private async Task<ResolvedReference> ResolveReference(string bundleId, TableReference reference, EnrichmentContext context)
    {
        try
        {
            // Metric ids are matched case-sensitively.
            var values = new Dictionary<string, double>(StringComparer.Ordinal);

            // The reference measurement may be absent. Its targets are still used, and the
            // geometry and colour basis below are then taken from a null measurement.
            var measurement = await ReferenceMeasurements.Find(inner, bundleId, reference.MeasurementId);
            if (measurement != null)
            {
                // The reference measurement goes through the same enrichment as any other, so the
                // values of the extension metrics join its raw values.
                var info = await EnrichMeasurement(measurement, context, CancellationToken.None);
                foreach (var data in info.Data)
                {
                    // Every numeric metric of the reference - including metrics of the extensions. A
                    // non-finite value never joins the reference.
                    var number = data.Value.ToNullableDouble();

                    // Values with no numeric reading, and NaN or infinities, are left out. For
                    // example, a metric holding double.PositiveInfinity never enters the map.
                    if (number.HasValue && double.IsFinite(number.GetValueOrDefault()))
                    {
                        values[data.MetricId] = number.GetValueOrDefault();
                    }
                }
            }

            // The colorimetry group is found by exact extension id. Its configured conditions feed
            // the target path lookup below, and the conditions stay empty when the group is not
            // active.
            var colourimetry = context.Groups.FirstOrDefault(group => group.Active.Extension.Info.Id == "jalsavo.colour.colorimetry");
            var conditions = colourimetry is null ? Array.Empty<ColourConditions>() : ColourConditionsSettings.Read(colourimetry.Active.Configuration);
            // The illuminant comes from the reference measurement's own colour basis. It falls
            // back to the label of the first configured condition, and may end up null.
            var illuminant = ColourBasis.Of(measurement)?.Conditions ?? conditions.FirstOrDefault()?.Label;

            foreach (var (metricId, value) in reference.Targets)
            {
                // Each target may also be stored under a second key derived from its metric id and
                // the illuminant. A null result means the target gets only its own id.
                var path = MeasuredColour.StandIn(metricId, illuminant, conditions);

                if (path != null)
                {
                    // TryAdd keeps a measured value that already sits under the derived key, so
                    // the target fills that key only when it is empty.
                    values.TryAdd(path, value);
                }

                // The indexer overwrites, so a target beats the measured value with the same id.
                // For example, measured 50.0 and target 52.0 for one metric leaves 52.0.
                values[metricId] = value;
            }

            // An empty map gives null, which the caller drops. Otherwise the reference is named
            // after the table reference and tagged with the measurement's geometry.
            return values.Count == 0 ? null : new ResolvedReference(new ExtensionReference(reference.Name, values), ReferenceGeometry.Of(measurement));
        }
        catch (Exception ex)
        {
            // On failure this reference alone is skipped, and the other references of the bundle
            // still resolve.
            RLog.Error(ex, "Could not resolve reference {Reference} of table {BundleId} for the analysis extensions", reference.Name, bundleId);
            return null;
        }
    }

    #endregion

    #region Bundle derivation

    /// <summary>
    /// A bundle with the outputs of the active extensions declared as bundle metrics - the columns, the
    /// free-text search and the report then see them like any other metric of the bundle. Extension
    /// metrics stored with the bundle are stripped first.
    /// </summary>
    private async Task<MeasurementBundle> EnrichBundle(MeasurementBundle bundle)
    {
        if (bundle == null)
        {
            return null;
        }

        var context = await BuildContext(bundle);

        // A group adds columns when it computes per measurement (null Results), or when its bundle
        // run has at least one result with values. A bundle run whose results are all empty adds
        // none, and a null context gives an empty list.
        var outputs = context?.Groups.Where(group => group.Results == null || group.Results.Values.Any(result => result.Values.Count > 0))
            .SelectMany(group => group.Group.Outputs.Select(output => ExtensionMapping.ToMetric(output, group.Active.Extension.Info)))
            .ToList() ?? new List<Schema.Metric>();

        // Stored extension metrics are removed before the outputs are appended, so a metric never
        // appears twice.
        var stripped = registry.StripExtensionMetrics(bundle);

        // With no outputs, the stripped bundle is returned as is.
        if (outputs.Count == 0)
        {
            return stripped;
        }

        // The record copy leaves the original bundle unchanged, and the extension metrics follow
        // the existing metrics in group order.
        return stripped with
        {
            Metrics = stripped.Metrics.Concat(outputs).ToList()
        };
    }

    #endregion

    #region Measurement resolution

    private CompactMeasurement StripExtensionData(CompactMeasurement measurement)
    {
        // When nothing needs removing, the same instance is returned and no copy is made.
        if (!measurement.Data.Any(entry => registry.IsExtensionMetricId(entry.MetricId)))
        {
            return measurement;
        }

        // A new data list without extension entries is built on a record copy, so the caller's
        // measurement is never changed.
        return measurement with { Data = measurement.Data.Where(entry => !registry.IsExtensionMetricId(entry.MetricId)).ToList() };
    }

    private async Task<CompactMeasurement> EnrichMeasurement(CompactMeasurement measurement, EnrichmentContext context, CancellationToken cancellationToken)
    {
        // Stored extension values are always removed first, so the only extension data in the
        // result comes from the groups below.
        var enriched = StripExtensionData(measurement);

        // Without an identifier there is no key for bundle-run results, so the measurement is
        // returned stripped and unscored.
        if (measurement.Identifier == null)
        {
            return enriched;
        }

        // Groups run in context order, and each later group sees the outputs of earlier ones in
        // enriched. An earlier group's output can therefore satisfy a later group's inputs.
        foreach (var group in context.Groups)
        {
            var extension = group.Active.Extension;
            // An empty default lets a group that yields nothing fall through the replacement step
            // without changing the measurement.
            IReadOnlyDictionary<string, object> entries = new Dictionary<string, object>();

            if (group.Results == null)
            {
                // The extension is computed per measurement - a measurement without its inputs stays unscored,
                // rather than scored against unset inputs.
                if (group.Group.HasInputs(input => CompactExtensionMeasurement.HasData(enriched, input)))
                {
                    // The per-measurement computation is awaited inline with the reference matched
                    // to this measurement's geometry, so each row on the streaming path waits for
                    // it.
                    entries = await extensionService.ComputeNow(extension, group.Group, group.Active.Configuration, enriched, cancellationToken, context.ReferenceFor(enriched));
                }
            }
            else if (group.Results.TryGetValue(measurement.Identifier, out var result))
            {
                // The bundle-run outputs.
                entries = (Dictionary<string, object>)result.Values;
            }
            else if (group.Group.HasInputs(input => CompactExtensionMeasurement.HasData(enriched, input)))
            {
                // The measurement is missing from the bundle-run results but has its inputs, so a
                // computation is queued and not awaited. This read shows none of the group's
                // outputs.
                extensionService.QueueComputation(extension, group.Group, group.Active.Configuration, enriched);
            }

            // The outputs replace the metrics they stand for - the other values of the file stay.
            var replaced = ExtensionMapping.Replaced(entries);
            // The entries yield both the metric ids they replace and the new data entries to
            // append.
            var extensionMetrics = ExtensionMapping.ToData(entries).ToList();

            // The copy is skipped when a group neither adds nor replaces anything.
            if (extensionMetrics.Count > 0 || replaced.Count > 0)
            {
                // Replaced metrics are dropped before the outputs are appended, so an output and
                // the file value it stands for never both show.
                enriched = enriched with
                {
                    Data = enriched.Data.Where(data => !replaced.Contains(data.MetricId)).Concat(extensionMetrics).ToList()
                };
            }
        }

        // The result holds the file values minus stripped and replaced entries, followed by each
        // group's outputs in group order.
        return enriched;
    }

    /// <summary>
    /// Orders the measurements by their numeric extension metric value. Measurements without a value go last.
    /// </summary>
    private static IEnumerable<CompactMeasurement> SortByMetricValue(List<CompactMeasurement> measurements, string metricId, bool ascending)
    {
        // Each measurement's value is read once and kept with it, so sorting does not read the
        // data again.
        var entries = measurements.Select(measurement => (measurement, value: measurement.GetDataFor(metricId).ToNullableDouble())).ToList();

        // Measurements with no numeric value keep their input order and are appended after the
        // sorted ones whatever the direction. For example, values 3, none and 1 sort ascending to
        // 1, 3, none.
        var withoutValue = entries.Where(entry => entry.value == null).Select(entry => entry.measurement);

        // OrderBy and OrderByDescending are stable, so equal values keep the storage order of the
        // full scan.
        return (ascending ? entries.Where(entry => entry.value != null).OrderBy(entry => entry.value.Value)
                          : entries.Where(entry => entry.value != null).OrderByDescending(entry => entry.value.Value))
            .Select(entry => entry.measurement)
            .Concat(withoutValue);
    }

    #endregion

    /// <summary>The scoring context of a run - the active extensions, and the references scored against.</summary>
    private sealed record EnrichmentContext(List<ActiveGroup> Groups)
    {
        /// <summary>
        /// Settable after construction and empty by default, so ReferenceFor returns null until
        /// references are assigned.
        /// </summary>
        public IReadOnlyList<ResolvedReference> References { get; set; } = Array.Empty<ResolvedReference>();

        /// <summary>The reference a measurement is scored against - resolved against the geometry it carries.</summary>
        public ExtensionReference ReferenceFor(CompactMeasurement measurement)
        {
            // With no references the result is null. Otherwise ReferenceGeometry.For chooses among
            // the references using the measurement's geometry, and the first candidate it yields
            // is used.
            return References.Count == 0 ? null : ReferenceGeometry.For(References, reference => reference.Geometry, ReferenceGeometry.Of(measurement)).FirstOrDefault()?.Reference;
        }
    }

    /// <summary>One extension reference of a table, with the illumination geometry it was measured in.</summary>
    private sealed record ResolvedReference(ExtensionReference Reference, string Geometry);

    /// <summary>
    /// An active extension, bound to the group it runs over - and the results of its bundle run (absent,
    /// when the extension is computed per measurement).
    /// </summary>
    private sealed record ActiveGroup(ActiveExtension Active, Zalralix.Analysis.ExtensionGroup Group, IReadOnlyDictionary<string, ExtensionResult> Results);
}
