using System.Linq.Expressions;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Storage;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Business.Vaults;

namespace Jalsavo.Vault.Database;

using Vault = Jalsavo.DataVault.Entities.Business.Vaults.Vault;

/// <summary>
/// Storage contract for vaults, measurements, compact measurements and bundles; callers connect
/// before any other call and disconnect when done.
/// </summary>
public interface IMeasurementsDbService
{
    // Connection
    Task Connect();
    Task Disconnect();
    bool IsConnected { get; }

    // CRUD Functions

    // Vault
    Task<Vault> CreateVault(Vault vault);
    /// <summary>
    /// Looks a vault up under its owner, so the same vault id under another owner is not a match.
    /// </summary>
    Task<Vault> GetVault(string ownerId, string vaultId);
    Task<List<Vault>> GetVaults(string ownerId);


    //Vault Search
    Task<Vault?> SearchVaultByName(string ownerId, string vaultName);

    // Measurement:
    Task<MeasurementComponentMetaTuple> AddMeasurement(string vaultId, MeasurementComponent measurementComponent, MeasurementMeta? measurementMeta = null);
    /// <summary>
    /// Looks the meta up by measurement identifier; the BySourceIdentifier variant below matches on
    /// the identifier supplied by the source instead.
    /// </summary>
    Task<MeasurementMeta> GetMeasurementMeta(string vaultId, string measurementId);

    Task<MeasurementMeta> GetMeasurementMetaBySourceIdentifier(string vaultId, string sourceIdentifier);


    /// <summary>
    /// When loadFiles is false the stored file contents are not loaded, which avoids a file read
    /// per measurement.
    /// </summary>
    Task<MeasurementComponent> GetMeasurement(string vaultId, string measurementId, bool loadFiles);

    Task<MeasurementComponent> GetMeasurementBySourceIdentifier(string vaultId, string sourceIdentifier, bool loadFiles);

    /// <summary>
    /// Returns the component and its meta together, so callers make one call instead of two
    /// separate lookups.
    /// </summary>
    Task<(MeasurementComponent, MeasurementMeta)> GetMeasurementAndMeta(string vaultId, string measurementId, bool loadFiles);

    Task<(MeasurementComponent, MeasurementMeta)> GetMeasurementAndMetaBySourceIdentifier(string vaultId, string sourceIdentifier, bool loadFiles);

    
    /// <summary>
    /// Time-window search with paging done in the store: skip rows are passed over, then at most
    /// limit are returned.
    /// </summary>
    Task<IEnumerable<MeasurementComponent>>
        SearchMeasurements(string vaultId, DateTimeOffset startTime, DateTimeOffset endTime, bool loadFiles, int skip, int limit);

    /// <summary>
    /// Predicate and ordering are expression trees so a backend can translate them into a query;
    /// ascending picks the sort direction before skip and limit apply.
    /// </summary>
    Task<IEnumerable<MeasurementComponent>> SearchMeasurements(string vaultId, Expression<Func<MeasurementComponent, bool>> predicate,
        Expression<Func<MeasurementComponent, object>> orderPredicate, bool ascending, int skip, int limit, bool loadFiles);


    /// <summary>
    /// Meta-only counterpart of the time-window search; it returns no components and so takes no
    /// loadFiles flag.
    /// </summary>
    Task<IEnumerable<MeasurementMeta>> SearchMeasurementsMeta(
        string vaultId, DateTimeOffset startTime, DateTimeOffset endTime, int skip, int limit);

    Task<IEnumerable<MeasurementMeta>> SearchMeasurementsMeta(string vaultId, Expression<Func<MeasurementMeta, bool>> predicate,
        Expression<Func<MeasurementMeta, object>> orderPredicate, bool ascending, int skip, int limit);

    /// <summary>
    /// Removes a single measurement, addressed by its identifier within the vault.
    /// </summary>
    Task DeleteMeasurement(string vaultId, string measurementIdentifier);


    /// <summary>
    /// The predicate is nullable; what a null filter selects is decided by the implementation.
    /// </summary>
    Task DeleteMeasurements(string vaultId, Expression<Func<MeasurementMeta, bool>>? predicate);

    Task DeleteAllMeasurements(string vaultId);

    /// <summary>
    /// Narrows the delete to the measurements of one module inside the vault.
    /// </summary>
    Task DeleteAllMeasurementsInModule(string vaultId, string moduleId);


    // Serialization
    void AddCustomSerialization<TValue>(Func<object, string> serializeFunction, Func<string, object> deserializeFunction);

    /// <summary>
    /// Same as the generic overload, but keyed by type name string so it can be used when the type
    /// is only known at runtime.
    /// </summary>
    void AddCustomSerializationByTypeName(string typeName, Func<object, string> serializeFunction, Func<string, object> deserializeFunction);


    /// <summary>
    /// Returns the stored meta after the update, which callers use in place of the object they
    /// passed in.
    /// </summary>
    Task<MeasurementMeta> UpdateMeasurementMeta(string vaultId, MeasurementMeta updatedMeta);

    Task<MeasurementComponent> UpdateMeasurement(string vaultId, MeasurementComponent updatedMeasurementComponent);


    /// <summary>
    /// Counts in the store with the same predicate form as the search, so no rows are loaded.
    /// </summary>
    Task<int> GetMeasurementsMetaCount(string vaultId, Expression<Func<MeasurementMeta, bool>> predicate);
    
    Task<int> GetMeasurementsCount(string vaultId, Expression<Func<MeasurementComponent, bool>> predicate);

    Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles(string vaultId);

    Task<MeasurementBundle?> GetMeasurementBundle(string vaultId, string id);

    /// <summary>
    /// Returns false when there was no bundle with that id to delete.
    /// </summary>
    Task<bool> DeleteMeasurementBundle(string vaultId, string id);

    Task AddMeasurementBundle(string vaultId, MeasurementBundle bundle);

    Task UpdateMeasurementBundle(string vaultId, MeasurementBundle bundle);

    /// <summary>
    /// Returns null when the vault has no file with that identifier.
    /// </summary>
    Task<byte[]?> LoadFile(string vaultId, string fileIdentifier);

    /// <summary>Inserts one compact measurement; returns false on primary-key
    /// conflict (callers convert this to a 409).</summary>
    Task<bool> AddCompactMeasurement(string vaultId, CompactMeasurement compactMeasurement);

    /// <summary>Bulk idempotent insert of many compact measurements (upsert on
    /// identifier). Used by the seeding agent for high-volume writes.</summary>
    Task AddCompactMeasurements(string vaultId, IReadOnlyCollection<CompactMeasurement> measurements);

    /// <summary>
    /// Identity-first upsert + bundle reassignment by source hardware id + timestamp.
    /// </summary>
    Task UpsertOrMoveCompactMeasurement(string vaultId, CompactMeasurement measurement);

    /// <summary>
    /// Returns how many compact measurements were removed along with the bundle id given.
    /// </summary>
    Task<int> DeleteCompactMeasurementsByBundle(string vaultId, string bundleId);

    /// <summary>
    /// Returns the number actually deleted, which can be lower than the number of identifiers
    /// passed in.
    /// </summary>
    Task<int> DeleteCompactMeasurements(string vaultId, IReadOnlyCollection<string> identifiers);

    /// <summary>Just the identifiers — for delete-confirmation flows.</summary>
    Task<List<string>> GetCompactMeasurementIds(string vaultId, string bundleId);

    /// <summary>
    /// Returns null when there is no compact measurement with that id in that bundle.
    /// </summary>
    Task<CompactMeasurement?> GetCompactMeasurement(string vaultId, string bundleId, string id);

    /// <summary>Count compact measurements that match the given filter set.
    /// No filters = every row in the vault. Null entries are treated as empty
    /// (see the single-table adapter for the rule).</summary>
    Task<int> GetCompactMeasurementCount(
        string vaultId,
        string? measurementBundleId,
        IReadOnlyCollection<CompactFieldFilter>? filters = null,
        CancellationToken cancellationToken = default);

    /// <summary>Identifier projection complement to the count method.</summary>
    Task<List<string>> GetCompactMeasurementIds(
        string vaultId,
        string? measurementBundleId,
        IReadOnlyCollection<CompactFieldFilter>? filters = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// DISTINCT the values seen for <paramref name="fieldKey"/> in the
    /// requested meta slot. When <paramref name="measurementBundleId"/> is
    /// non-null the scan is narrowed to that bundle; null scans the whole
    /// vault. <paramref name="limit"/> caps the number of top entries
    /// returned so a high-cardinality field can't flood the picker.
    /// </summary>
    Task<DistinctFieldValues> GetDistinctCompactFieldValues(
        string vaultId,
        string? measurementBundleId,
        string fieldKey,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>Returns the highest assigned ordinal index among compact measurements
    /// in the given bundle, or -1 if the bundle has no instanced measurements.</summary>
    Task<int> GetMaxCompactMeasurementIndex(string vaultId, string measurementBundleId);


    /// <summary>Stream compact measurements ordered by the requested column's
    /// value, skipping/limiting in the database. Replaces load-all-then-in-memory
    /// paging. <paramref name="metricId"/>: "index", "name", "created" or a meta
    /// field key; "name" is an identifier prefix range (sargable).</summary>
    IAsyncEnumerable<CompactMeasurement> FindCompactMeasurementsForColumn(
        string vaultId,
        string measurementBundleId,
        string metricId,
        bool ascending,
        int skip,
        int limit,
        IReadOnlyCollection<CompactFieldFilter>? filters = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Set a category assignment on a list of compact measurements in a
    /// single bulk UPDATE: writes <c>meta.{metaFieldKey}</c> = instanceId
    /// and <c>meta.{metaFieldKey}_name</c> = instanceName together (so
    /// historical assignments display correctly even after the instance is
    /// renamed in the instance library). Returns the identifiers actually
    /// updated; silently skips ids that don't exist in the vault.
    /// </summary>
    Task<IReadOnlyCollection<string>> SetCategoryAssignment(
        string vaultId,
        IReadOnlyCollection<string> measurementIds,
        string categoryId,
        string metaFieldKey,
        string instanceId,
        string instanceName,
        ProvenancePerson? changedBy = null);

    /// <summary>
    /// Count compact measurements that match every match in
    /// <paramref name="matches"/> via the corresponding meta slot (OR'd
    /// with bundles declaring a default assignment for the category),
    /// without hydrating any rows. See <see cref="BundleDefaultMatch"/>.
    /// </summary>
    Task<int> CountCompactMeasurementsForCategory(
        string vaultId,
        IReadOnlyCollection<CompactFieldMatch> matches,
        IReadOnlyCollection<BundleDefaultMatch>? defaultMatches,
        CancellationToken cancellationToken = default);

    /// <summary>Stream compact measurements matching the category filters
    /// directly off the meta column, skipping/limiting in the database —
    /// never materialises the full match set. See <see cref="CountCompactMeasurementsForCategory"/>
    /// for the matching semantics.</summary>
    IAsyncEnumerable<CompactMeasurement> FindCompactMeasurementsForCategory(
        string vaultId,
        IReadOnlyCollection<CompactFieldMatch> matches,
        IReadOnlyCollection<BundleDefaultMatch>? defaultMatches,
        int skip,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>Count compact measurements assigned to the given
    /// category-instance through the configured meta slot. Replaces the
    /// load-full-list-then-LINQ pattern in instance delete handlers.</summary>
    Task<int> CountCompactMeasurementsForInstance(
        string vaultId,
        string categoryId,
        string instanceId,
        string? bundleId = null);

    /// <summary>
    /// Identifier projection complement to
    /// <see cref="CountCompactMeasurementsForCategory"/>: returns just
    /// the bundle identifiers that match the category
    /// match set (intra-OR, inter-AND) via the corresponding meta slot.
    /// </summary>
    Task<IReadOnlyCollection<string>> GetBundleIdsForCategory(
        string vaultId,
        IReadOnlyCollection<CompactFieldMatch> matches,
        IReadOnlyCollection<BundleDefaultMatch>? defaultMatches,
        CancellationToken cancellationToken = default);

    /// <summary>Clear the per-bundle assignment that points at this instance,
    /// in a single bulk update across every bundle. Returns the number of
    /// bundles touched. Name/id only — see <see cref="BundleDefaultMatch"/>.</summary>
    Task<int> ClearCategoryInstanceAssignments(
        string vaultId,
        string categoryId,
        string metaFieldKey,
        string instanceId);

    /// <summary>
    /// Updates the stored instance name on compact measurements that point at this instance;
    /// returns the number of rows changed.
    /// </summary>
    Task<int> RenameCategoryInstanceInCompactMeasurements(
        string vaultId,
        string categoryId,
        string metaFieldKey,
        string instanceId,
        string newName);

    /// <summary>Distinct, non-blank instance-name values stored in
    /// <c>meta.{metaFieldKey}</c> over bundles that have no
    /// <c>meta.{idFieldKey}</c> yet — the pre-fix data from bundles that were
    /// defaulted before the default apply set the id. Drives the one-shot
    /// category settings backfill.</summary>
    Task<List<string>> GetCategoryNamesWithoutId(
        string vaultId,
        string metaFieldKey,
        string idFieldKey);

    /// <summary>Backfill <c>meta.{idFieldKey}</c> = <paramref name="instanceId"/>
    /// on every bundle whose <c>meta.{metaFieldKey}</c> equals
    /// <paramref name="name"/> and which lacks the id field (null/blank),
    /// without touching any <c>modified.</c> provenance. Returns bundles
    /// updated.</summary>
    Task<int> SetCategoryIdForName(
        string vaultId,
        string metaFieldKey,
        string idFieldKey,
        string name,
        string instanceId);

    // ----- Custom vault maintenance ---------------------------------------
    // Read-only insights into the per-vault storage plus orphan cleanup.
    // The maintenance and password methods (CompactDatabase,
    // ChangeDatabasePassword) are provider-agnostic, so generic callers
    // can run them against any vault.

    /// <summary>
    /// Stream one <see cref="MeasurementStorageInfo"/> per compact measurement
    /// in the vault — single query, no per-row file reads.
    /// </summary>
    IAsyncEnumerable<MeasurementStorageInfo> EnumerateMeasurementStorageInfos(
        string vaultId,
        CancellationToken cancellationToken = default);

    /// <summary>Return storage info for a single measurement, or null if it
    /// doesn't exist in the vault.</summary>
    Task<MeasurementStorageInfo?> GetMeasurementStorageInfo(
        string vaultId,
        string measurementId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Scan the vault's file store for orphaned files.
    /// </summary>
    Task<OrphanScanResult> ScanOrphans(
        string vaultId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete the orphaned files in the vault's file store.
    /// </summary>
    Task<OrphanScanResult> CleanupOrphans(
        string vaultId,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Reclaim free pages in the per-vault SQLite file. Returns
    /// bytes reclaimed. Implementations that don't use SQLite still need a
    /// no-op so generic callers don't have to special-case them.</summary>
    Task<long> CompactDatabase();

    /// <summary>Change the SQLCipher database password (FileVault) or drop/recreate
    /// the database (EntityFramework). After calling this, reopen the service via
    /// Connect() with the same ServerId and Password.</summary>
    Task ChangeDatabasePassword(string password);

    /// <summary>
    /// Default overload that ignores progress and delegates to the plain delete, so implementations
    /// without progress reporting need not override it.
    /// </summary>
    public Task<bool> DeleteMeasurementBundle(string vaultId, string id, IProgress<(int done, int total)> progress)
        => DeleteMeasurementBundle(vaultId, id);

    // Recycle bin: recycled rows leave their table until they are restored or purged.

    /// <summary>Moves the rows to the bin; returns the number moved.</summary>
    Task<int> RecycleMeasurements(string vaultId, string bundleId, IReadOnlyCollection<string> measurementIds, string? deletedBy);

    /// <summary>Moves the table with all its rows to the bin; false when there is no such table.</summary>
    Task<bool> RecycleBundle(string vaultId, string bundleId, string? deletedBy, IProgress<(int Done, int Total)>? progress);

    /// <summary>The rows in the bin, of one table or, with null, of all.</summary>
    Task<IReadOnlyList<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycledMeasurement>> GetRecycledMeasurements(string vaultId, string? bundleId);

    Task<IReadOnlyList<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycledTable>> GetRecycledTables(string vaultId);

    Task<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycleBinSize> GetRecycleBinSize(string vaultId);

    Task<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycleRestoreResult> RestoreMeasurements(string vaultId, IReadOnlyCollection<string> measurementIds);

    Task<Jalsavo.DataVault.Entities.Business.RecycleBin.RecycleRestoreResult> RestoreBundle(string vaultId, string bundleId);

    /// <summary>Deletes the rows in the bin for good; returns the number deleted.</summary>
    Task<int> PurgeRecycledMeasurements(string vaultId, IReadOnlyCollection<string> measurementIds);

    Task<int> PurgeRecycledBundle(string vaultId, string bundleId);

    /// <summary>Deletes for good what was recycled before the cutoff.</summary>
    Task<int> PurgeRecycledBefore(string vaultId, DateTimeOffset cutoff);
}
