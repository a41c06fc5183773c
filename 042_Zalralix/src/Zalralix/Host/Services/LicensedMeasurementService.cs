/*
 * Wraps another measurement service and puts a licence check in front of each call that reads,
 * imports, changes, loads or opens measurements, then forwards the call unchanged. Checked calls
 * go through the two Licensed helpers. These await the licence check and only then invoke the
 * wrapped call, so the inner service does no work while the licence is locked. The vault id, the
 * reference measurement, the change event, initialisation, the import problem and category
 * summaries, and the import capability questions are forwarded without any check. The sorted
 * listing is an async stream and does its own check when enumeration begins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Zalralix.Services;
using Zalralix.Services.Open;

namespace Zalralix.Host.Services;

/// <summary>
/// The outermost measurement service: every call that reads or changes measurements first asks
/// <see cref="IZalralixLicence"/> and fails with the licence-required message while Zalralix is not
/// unlocked. Start-up, import capability questions and change notifications pass through.
/// </summary>
public sealed class LicensedMeasurementService(IMeasurementService inner, IZalralixLicence licence) : IMeasurementService
{
    /// <summary>
    /// The vault id is read straight from the inner service, with no licence check.
    /// </summary>
    public string VaultId => inner.VaultId;

    /// <summary>
    /// Both accessors forward directly, so the reference measurement can be read and replaced
    /// without a licence.
    /// </summary>
    public MeasurementComponentMetaTuple? ReferenceMeasurement
    {
        get => inner.ReferenceMeasurement;
        set => inner.ReferenceMeasurement = value;
    }

    /// <summary>
    /// Handlers are attached to and removed from the inner service's event directly, so this
    /// wrapper keeps no subscriber list of its own.
    /// </summary>
    public event EventHandler<string?>? BundleMeasurementsChanged
    {
        add => inner.BundleMeasurementsChanged += value;
        remove => inner.BundleMeasurementsChanged -= value;
    }

    /// <summary>
    /// Initialisation is forwarded without a licence check.
    /// </summary>
    public Task Initialize() => inner.Initialize();

    public void NotifyBundleMeasurementsChanged(string bundleId) => inner.NotifyBundleMeasurementsChanged(bundleId);

    /// <summary>
    /// Taking import problems and the category summary is forwarded unchecked, like the change
    /// notification above it.
    /// </summary>
    public IReadOnlyList<string> TakeImportProblems(string bundleId) => inner.TakeImportProblems(bundleId);

    public IReadOnlyDictionary<string, IReadOnlyList<CategoryInstance>> TakeImportCategorySummary(string bundleId)
        => inner.TakeImportCategorySummary(bundleId);

    /// <summary>
    /// This and the next two capability questions answer without a licence.
    /// </summary>
    public Task<bool> CanImport(string fileName) => inner.CanImport(fileName);

    public Task<IReadOnlyCollection<string>> GetImportableExtensions() => inner.GetImportableExtensions();

    public Task<bool> CanImportWithPorters() => inner.CanImportWithPorters();

    /// <summary>
    /// Passing the method group defers the call, so the file picker is invoked only after the
    /// licence check succeeds.
    /// </summary>
    public Task<(Stream stream, string fileName)> PickFile() => Licensed(inner.PickFile);

    public Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles() => Licensed(inner.GetMeasurementBundles);

    /// <summary>
    /// Each lambda captures its arguments and runs only after the check. With a locked licence none
    /// of the inner method's work starts, and the returned task faults with whatever EnsureUnlocked
    /// throws.
    /// </summary>
    public Task<MeasurementBundle?> GetMeasurementBundle(string id) => Licensed(() => inner.GetMeasurementBundle(id));

    public Task<string?> CreateMeasurementBundle(string name) => Licensed(() => inner.CreateMeasurementBundle(name));

    public Task UpdateMeasurementBundle(MeasurementBundle bundle) => Licensed(() => inner.UpdateMeasurementBundle(bundle));

    public Task DeleteMeasurementBundle(string id) => Licensed(() => inner.DeleteMeasurementBundle(id));

    public Task DeleteMeasurementBundle(string id, IProgress<(int Done, int Total)>? progress)
        => Licensed(() => inner.DeleteMeasurementBundle(id, progress));

    /// <summary>
    /// The tuple stream is handed on untouched; it is enumerated only if the check passes and the
    /// inner import then reads it.
    /// </summary>
    public Task<string?> ImportMeasurementComponentMetaTuples(IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, string name,
        CancellationToken cancellationToken, Action<double> progressCallback)
        => Licensed(() => inner.ImportMeasurementComponentMetaTuples(metaTuples, name, cancellationToken, progressCallback));

    public Task<string?> AppendMeasurementTuples(string name, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        CancellationToken cancellationToken, string? existingBundleId = null)
        => Licensed(() => inner.AppendMeasurementTuples(name, metaTuples, cancellationToken, existingBundleId));

    public Task<HarvestedStoreResult> StoreHarvested(string bundleId, MeasurementComponentMetaTuple tuple, HarvestStoreOptions options,
        CancellationToken cancellationToken)
        => Licensed(() => inner.StoreHarvested(bundleId, tuple, options, cancellationToken));

    public Task<IReadOnlySet<string>> ApplyHarvestedChanges(string bundleId, string harvestName, IReadOnlyList<ReimportConflict> conflicts,
        IReadOnlySet<string> partial, Func<string, Task<MeasurementComponentMetaTuple?>> load, CancellationToken cancellationToken)
        => Licensed(() => inner.ApplyHarvestedChanges(bundleId, harvestName, conflicts, partial, load, cancellationToken));

    public Task<bool> RenameMeasurementBySourceIdentifier(string bundleId, string sourceIdentifier, string name,
        IReadOnlyDictionary<string, string>? texts = null)
        => Licensed(() => inner.RenameMeasurementBySourceIdentifier(bundleId, sourceIdentifier, name, texts));

    public Task<int> SetMeasurementText(string bundleId, IReadOnlyCollection<string> measurementIds, string field, string value)
        => Licensed(() => inner.SetMeasurementText(bundleId, measurementIds, field, value));

    public Task<IReadOnlyDictionary<string, string>> GetSourceIdentifiers(IReadOnlyCollection<string> measurementIds)
        => Licensed(() => inner.GetSourceIdentifiers(measurementIds));

    public Task<IReadOnlyDictionary<string, int>> CountFieldValues(MeasurementBundle bundle, string fieldKey,
        IReadOnlyCollection<CompactFieldFilter>? filters = null, CancellationToken cancellationToken = default)
        => Licensed(() => inner.CountFieldValues(bundle, fieldKey, filters, cancellationToken));

    public Task<string?> GetBundleIdOfMeasurement(string measurementId) => Licensed(() => inner.GetBundleIdOfMeasurement(measurementId));

    public Task<string?> GetOrCreateManagedBundle(string managedBy, string name) => Licensed(() => inner.GetOrCreateManagedBundle(managedBy, name));

    public Task SyncMeasurementTuples(string bundleId, IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples, CancellationToken cancellationToken)
        => Licensed(() => inner.SyncMeasurementTuples(bundleId, metaTuples, cancellationToken));

    public Task<IReadOnlyCollection<string>> GetMeasurementSourceIdentifiers(string bundleId)
        => Licensed(() => inner.GetMeasurementSourceIdentifiers(bundleId));

    public Task<int> DeleteMeasurementsBySourceIdentifiers(string bundleId, IReadOnlyCollection<string> sourceIdentifiers)
        => Licensed(() => inner.DeleteMeasurementsBySourceIdentifiers(bundleId, sourceIdentifiers));

    public Task<int> DeleteMeasurementsNotIn(string bundleId, IReadOnlyCollection<string> keepSourceIdentifiers)
        => Licensed(() => inner.DeleteMeasurementsNotIn(bundleId, keepSourceIdentifiers));

    public Task<int> DeleteMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds)
        => Licensed(() => inner.DeleteMeasurements(bundleId, measurementIds));

    public Task<int> CopyMeasurementsToBundle(string targetBundleId, IReadOnlyCollection<string> measurementIds,
        CancellationToken cancellationToken = default)
        => Licensed(() => inner.CopyMeasurementsToBundle(targetBundleId, measurementIds, cancellationToken));

    public Task<string?> ImportRaa(string name, Stream file, CancellationToken cancellationToken, Action<double> progressCallback,
        string? existingBundleId = null)
        => Licensed(() => inner.ImportRaa(name, file, cancellationToken, progressCallback, existingBundleId));

    public Task<(string? BundleId, string? FileName)> ImportWithPorterChoice(CancellationToken cancellationToken, Action<double> progressCallback)
        => Licensed(() => inner.ImportWithPorterChoice(cancellationToken, progressCallback));

    public Task<ImportDescription> DescribeImport(string path, CancellationToken cancellationToken = default)
        => Licensed(() => inner.DescribeImport(path, cancellationToken));

    public Task<string?> ImportPath(string path, string? importerId, CancellationToken cancellationToken, Action<double> progressCallback,
        string? existingBundleId = null)
        => Licensed(() => inner.ImportPath(path, importerId, cancellationToken, progressCallback, existingBundleId));

    public Task<int> GetMeasurementCount(MeasurementBundle bundle, CancellationToken cancellationToken = default,
        IReadOnlyCollection<CompactFieldFilter>? filters = null)
        => Licensed(() => inner.GetMeasurementCount(bundle, cancellationToken, filters));

    public Task<List<string>> GetMeasurementIds(MeasurementBundle bundle, CancellationToken cancellationToken = default,
        IReadOnlyCollection<CompactFieldFilter>? filters = null)
        => Licensed(() => inner.GetMeasurementIds(bundle, cancellationToken, filters));

    public async IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(MeasurementBundle bundle, string sortByColumnId, bool ascending = true,
        [EnumeratorCancellation] CancellationToken cancellationToken = default, int skip = 0, int limit = 200,
        IReadOnlyCollection<CompactFieldFilter>? filters = null)
    {
        // Because this is an async iterator, the check runs on the first MoveNextAsync and not
        // when the method is called. Getting the stream never fails by itself; the first read
        // does.
        await licence.EnsureUnlocked();
        // The token here already combines the parameter with any token given through
        // WithCancellation, and it is passed to the inner stream; each measurement is yielded as
        // it arrives, without buffering.
        await foreach (var measurement in inner.GetSortedMeasurements(bundle, sortByColumnId, ascending, cancellationToken, skip, limit, filters))
        {
            yield return measurement;
        }
    }

    public Task<DistinctFieldValues> GetDistinctFieldValues(MeasurementBundle bundle, string fieldKey, int limit = 1000,
        CancellationToken cancellationToken = default)
        => Licensed(() => inner.GetDistinctFieldValues(bundle, fieldKey, limit, cancellationToken));

    public Task<CompactMeasurement?> GetCompactMeasurement(string bundleId, string id) => Licensed(() => inner.GetCompactMeasurement(bundleId, id));

    public Task<MeasurementComponent?> GetMeasurementComponent(string id) => Licensed(() => inner.GetMeasurementComponent(id));

    /// <summary>
    /// Opening a measurement view is also gated, so a locked licence stops the inner open call from
    /// running.
    /// </summary>
    public Task OpenMeasurement(string bundleId, string? title = null, object? ownerWindow = null, bool replaceMainWindow = true,
        string? selectMeasurementId = null)
        => Licensed(() => inner.OpenMeasurement(bundleId, title, ownerWindow, replaceMainWindow, selectMeasurementId));

    public Task<string?> GetNameOfBundle(string bundleId) => Licensed(() => inner.GetNameOfBundle(bundleId));

    /// <summary>
    /// Loading stored files goes through the same check as the measurement reads.
    /// </summary>
    public Task<byte[]> LoadFile(string fileIdentifier) => Licensed(() => inner.LoadFile(fileIdentifier));

    public Task<DateTimeOffset?> GetMeasurementTimestamp(string measurementId) => Licensed(() => inner.GetMeasurementTimestamp(measurementId));

    /// <summary>
    /// Used for calls that return a plain Task. The inner call is not even created until the check
    /// has completed.
    /// </summary>
    private async Task Licensed(Func<Task> call)
    {
        await licence.EnsureUnlocked();
        await call();
    }

    /// <summary>
    /// Overload for calls that have a result. The inner result is passed back as is, and an
    /// exception from either the check or the call faults the returned task.
    /// </summary>
    private async Task<T> Licensed<T>(Func<Task<T>> call)
    {
        await licence.EnsureUnlocked();
        return await call();
    }
}
