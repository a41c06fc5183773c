using Zalralix.Services.Open;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Zalralix.Services;

public interface IMeasurementService
{
    string VaultId { get; }

    Task Initialize();

    MeasurementComponentMetaTuple? ReferenceMeasurement { get; set; }

    Task<(Stream stream, string fileName)> PickFile();

    Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles();

    Task<MeasurementBundle?> GetMeasurementBundle(string id);

    Task<string?> CreateMeasurementBundle(string name);

    Task UpdateMeasurementBundle(MeasurementBundle bundle);

    /// <summary>Renames a bundle (the name trimmed); false when the database holds no such bundle.</summary>
    async Task<bool> RenameMeasurementBundle(string bundleId, string name)
    {
        var bundle = await GetMeasurementBundle(bundleId);
        if (bundle is null) return false;
        bundle.Name = name.Trim();
        await UpdateMeasurementBundle(bundle);
        return true;
    }

    Task DeleteMeasurementBundle(string id);

    /// <summary>
    /// The default ignores progress and calls the overload without it, so implementations that do
    /// not override this report no progress.
    /// </summary>
    Task DeleteMeasurementBundle(string id, IProgress<(int Done, int Total)>? progress)
        => DeleteMeasurementBundle(id);

    Task<string?> ImportMeasurementComponentMetaTuples(
        IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        string name,
        CancellationToken cancellationToken,
        Action<double> progressCallback);

    /// <summary>
    /// Appends new measurements to a bundle. <paramref name="existingBundleId"/>
    /// may be null to create a new bundle, or the id of an existing compact
    /// bundle to grow (new measurements are added, existing ones unchanged).
    /// </summary>
    Task<string?> AppendMeasurementTuples(
        string name,
        IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        CancellationToken cancellationToken,
        string? existingBundleId = null);

    /// <summary>
    /// Raised after any service operation that mutates a bundle on disk, so
    /// open pages can refresh. Argument is the affected bundle id.
    /// </summary>
    event EventHandler<string?>? BundleMeasurementsChanged;

    /// <summary>Raises <see cref="BundleMeasurementsChanged"/> for a bundle changed outside the service.</summary>
    void NotifyBundleMeasurementsChanged(string bundleId);

    /// <summary>
    /// Stores one harvested reading in the bundle: added when its source identifier is new, left as it is
    /// when nothing changed, else held back with the conflict the caller settles through
    /// <see cref="ApplyHarvestedChanges"/>.
    /// </summary>
    Task<HarvestedStoreResult> StoreHarvested(string bundleId, MeasurementComponentMetaTuple tuple, HarvestStoreOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Applies the held-back readings the user accepts; returns the source identifiers left unapplied.
    /// </summary>
    Task<IReadOnlySet<string>> ApplyHarvestedChanges(string bundleId, string harvestName, IReadOnlyList<ReimportConflict> conflicts,
        IReadOnlySet<string> partial, Func<string, Task<MeasurementComponentMetaTuple?>> load, CancellationToken cancellationToken);

    /// <summary>Renames the measurement with this source identifier; false when the bundle holds none.</summary>
    Task<bool> RenameMeasurementBySourceIdentifier(string bundleId, string sourceIdentifier, string name, IReadOnlyDictionary<string, string>? texts = null);

    /// <summary>Sets a text field of the given measurements; returns the number changed.</summary>
    Task<int> SetMeasurementText(string bundleId, IReadOnlyCollection<string> measurementIds, string field, string value);

    /// <summary>The source identifier of each given measurement that carries one, keyed by measurement id.</summary>
    Task<IReadOnlyDictionary<string, string>> GetSourceIdentifiers(IReadOnlyCollection<string> measurementIds);

    /// <summary>How many measurements of the bundle carry each value of a field.</summary>
    Task<IReadOnlyDictionary<string, int>> CountFieldValues(MeasurementBundle bundle, string fieldKey,
        IReadOnlyCollection<CompactFieldFilter>? filters = null, CancellationToken cancellationToken = default);

    /// <summary>The problems the last import into the bundle ran into; consumed once.</summary>
    IReadOnlyList<string> TakeImportProblems(string bundleId);

    /// <summary>The bundle holding the measurement, or null.</summary>
    Task<string?> GetBundleIdOfMeasurement(string measurementId);

    /// <summary>
    /// Returns the id of the bundle managed by <paramref name="managedBy"/>
    /// with this name, creating one on first use, so live imports land in one
    /// shared bundle instead of a new bundle per reading.
    /// </summary>
    Task<string?> GetOrCreateManagedBundle(string managedBy, string name);

    /// <summary>
    /// Merges a snapshot into the bundle: rows sharing a
    /// <c>SourceIdentifier</c> are replaced in place (including their images),
    /// new rows are added, rows missing from the snapshot are left untouched.
    /// </summary>
    Task SyncMeasurementTuples(
        string bundleId,
        IAsyncEnumerable<MeasurementComponentMetaTuple> metaTuples,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the <c>SourceIdentifier</c> of every measurement in the bundle
    /// that has one.
    /// </summary>
    Task<IReadOnlyCollection<string>> GetMeasurementSourceIdentifiers(string bundleId);

    /// <summary>
    /// Deletes every measurement whose <c>SourceIdentifier</c> is in the given
    /// set. Returns the number removed.
    /// </summary>
    Task<int> DeleteMeasurementsBySourceIdentifiers(
        string bundleId,
        IReadOnlyCollection<string> sourceIdentifiers);

    /// <summary>
    /// Deletes every measurement except those whose <c>SourceIdentifier</c> is
    /// in <paramref name="keepSourceIdentifiers"/>. Measurements without a
    /// <c>SourceIdentifier</c> are always deleted. Returns the number removed.
    /// </summary>
    Task<int> DeleteMeasurementsNotIn(string bundleId, IReadOnlyCollection<string> keepSourceIdentifiers);

    /// <summary>
    /// Takes bundle-internal ids, as returned by GetMeasurementIds, not SourceIdentifiers. Returns
    /// the number removed.
    /// </summary>
    Task<int> DeleteMeasurements(string bundleId, IReadOnlyCollection<string> measurementIds);

    /// <summary>
    /// Copies measurements by their bundle-internal ids (the list returned by
    /// <see cref="GetMeasurementIds"/>) into another bundle with new ids.
    /// Returns the number copied.
    /// </summary>
    Task<int> CopyMeasurementsToBundle(
        string targetBundleId,
        IReadOnlyCollection<string> measurementIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports an .raa stream into a compact bundle. <paramref name="existingBundleId"/>
    /// may be null to create a new bundle, or the id of an existing compact
    /// bundle to grow.
    /// </summary>
    Task<string?> ImportRaa(
        string name,
        Stream file,
        CancellationToken cancellationToken,
        Action<double> progressCallback,
        string? existingBundleId = null);

    /// <summary>
    /// The default has no await and always returns false, so hosts that do not override it offer no
    /// porter import.
    /// </summary>
    async Task<bool> CanImportWithPorters() => false;

    /// <summary>
    /// The default imports nothing and returns a null id and a null file name together, which callers
    /// cannot tell apart from a cancelled choice.
    /// </summary>
    async Task<(string? BundleId, string? FileName)> ImportWithPorterChoice(
        CancellationToken cancellationToken,
        Action<double> progressCallback) => (null, null);

    /// <summary>
    /// True if some installed importer claims <paramref name="fileName"/>.
    /// </summary>
    Task<bool> CanImport(string fileName);

    /// <summary>
    /// File extensions that the installed importers can handle.
    /// </summary>
    Task<System.Collections.Generic.IReadOnlyCollection<string>> GetImportableExtensions();

    /// <summary>
    /// Pre-flight a file for import and describe how it would be imported, so
    /// a host can decide whether user interaction is needed before calling
    /// <see cref="ImportPath"/>.
    /// </summary>
    Task<ImportDescription> DescribeImport(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Full import for a single file or directory. <paramref name="importerId"/>
    /// is the importer the host learned from <see cref="DescribeImport"/>;
    /// pass null to let every installed importer try.
    /// </summary>
    Task<string?> ImportPath(
        string path,
        string? importerId,
        CancellationToken cancellationToken,
        Action<double> progressCallback,
        string? existingBundleId = null);

    /// <summary>
    /// With the same filters this gives the count that GetMeasurementIds and GetSortedMeasurements
    /// page through.
    /// </summary>
    Task<int> GetMeasurementCount(
        MeasurementBundle bundle,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<CompactFieldFilter>? filters = null);

    Task<List<string>> GetMeasurementIds(
        MeasurementBundle bundle,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<CompactFieldFilter>? filters = null);

    /// <summary>
    /// Returns one page: skip rows are passed over, then at most limit rows (200 by default) are
    /// yielded, so paging callers step skip by limit.
    /// </summary>
    IAsyncEnumerable<CompactMeasurement> GetSortedMeasurements(
        MeasurementBundle bundle,
        string sortByColumnId,
        bool ascending = true,
        CancellationToken cancellationToken = default,
        int skip = 0,
        int limit = 200,
        IReadOnlyCollection<CompactFieldFilter>? filters = null);

    /// <summary>
    /// Returns the distinct values currently stored in
    /// <paramref name="fieldKey"/> across every measurement in the bundle.
    /// Capped at <paramref name="limit"/> values.
    /// </summary>
    Task<DistinctFieldValues> GetDistinctFieldValues(
        MeasurementBundle bundle,
        string fieldKey,
        int limit = 1000,
        CancellationToken cancellationToken = default);

    Task<CompactMeasurement?> GetCompactMeasurement(string bundleId, string id);

    Task<MeasurementComponent?> GetMeasurementComponent(string id);

    /// <summary>
    /// Opens the given bundle in a measurement page. With the defaults it
    /// replaces the main window; callers can open a secondary window instead
    /// and may supply their own title. When
    /// <paramref name="selectMeasurementId"/> is set, that measurement row
    /// is selected (same id as <see cref="GetMeasurementIds"/>).
    /// </summary>
    Task OpenMeasurement(
        string bundleId,
        string? title = null,
        object? ownerWindow = null,
        bool replaceMainWindow = true,
        string? selectMeasurementId = null);

    Task<string?> GetNameOfBundle(string bundleId);

    Task<byte[]> LoadFile(string fileIdentifier);

    /// <summary>
    /// Null when no timestamp is known for the measurement.
    /// </summary>
    Task<DateTimeOffset?> GetMeasurementTimestamp(string measurementId);

    /// <summary>
    /// Returns a summary of the category instances set by import actions,
    /// grouped by category name, and consumes it.
    /// </summary>
    IReadOnlyDictionary<string, IReadOnlyList<CategoryInstance>> TakeImportCategorySummary(string bundleId);
}
