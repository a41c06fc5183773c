/*
 * Manages reference tolerances for the current vault and how they are linked to measurement
 * bundles. Reference configs are stored in the comparison database under the provider's vault id.
 * They are read through a per-instance cache keyed by reference id. Each bundle keeps its links as
 * a list of StoredReferenceTolerance entries, saved through the measurement service. Methods that
 * change configs or links raise OnReferencesChanged after saving. Export writes one reference to a
 * .tolerance JSON file chosen with the file picker, and import reads such a file back and adds it
 * as a new reference.
 */
using CorUI.Services;
using LiteDB;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Database;

namespace Zalralix.NativeCore.Services;

public class ComparisonService : IComparisonService
{
    private IDbProvider _dbProvider;
    private IMeasurementService _measurementService;

    /// <summary>
    /// Caches reference configs by identifier across calls. Only found references are stored, so an
    /// unknown id goes to the database every time. Entries carry no vault id, and Reset empties
    /// them all.
    /// </summary>
    private readonly Dictionary<string, ReferenceTolerance> _cache = new();

    private IFilePickerService _filePickerService;
    private const string ToleranceFileFilter = "Tolerance files|*.tolerance";

    public event Action? OnReferencesChanged;

    public ComparisonService(IDbProvider dbProvider, IMeasurementService measurementService, IFilePickerService filePickerService)
    {
        _dbProvider = dbProvider;
        _measurementService = measurementService;
        _filePickerService = filePickerService;
    }

    public void Reset()
    {
        _cache.Clear();
    }

    private IComparisonDbService Database => _dbProvider.ComparisonDb;
    /// <summary>
    /// Read on every database call, so any call made before the provider has a vault id throws
    /// InvalidOperationException.
    /// </summary>
    private string VaultId => _dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");

    // Reference Tolerance Management
    public async Task<IEnumerable<ReferenceTolerance>> GetAllReferences()
    {
        // Reads straight from the database and neither reads nor fills the cache.
        return await Database.GetReferenceConfigs(VaultId);
    }

    public async Task<ReferenceTolerance?> GetReference(string referenceId)
    {
        if (_cache.TryGetValue(referenceId, out var cached))
        {
            return cached;
        }

        var reference = await Database.GetReferenceConfig(VaultId, referenceId);

        if (reference != null)
        {
            _cache[referenceId] = reference;
        }

        return reference;
    }

    public async Task<ReferenceTolerance?> CreateReference(ReferenceTolerance reference)
    {
        // The entity returned by the database, not the argument, is cached and returned, so the
        // cache holds the stored identifier. A result without an identifier is returned but not
        // cached.
        var created = await Database.AddReferenceConfig(VaultId, reference);

        if (created.Identifier != null)
        {
            _cache[created.Identifier] = created;
        }

        OnReferencesChanged?.Invoke();

        return created;
    }

    public async Task UpdateReference(ReferenceTolerance reference)
    {
        // A reference with no identifier is ignored: nothing is saved and no event fires.
        if (string.IsNullOrEmpty(reference.Identifier)) return;

        await Database.UpdateReferenceConfig(VaultId, reference);

        // After the save, the caller's instance replaces the cache entry, so later GetReference
        // calls see the update without a database read.
        _cache[reference.Identifier] = reference;

        OnReferencesChanged?.Invoke();
    }

    public async Task<bool> DeleteReference(string referenceId)
    {
        // Remove from cache
        _cache.Remove(referenceId);

        // Every bundle is loaded and scanned. Each one that links the reference loses all its
        // links to it and is saved before the config itself is deleted, so no bundle keeps a link
        // to the deleted id. The event fires and the delete result is returned whether or not any
        // bundle changed.
        var measurementBundles = await _measurementService.GetMeasurementBundles();

        var affectedBundles = measurementBundles.Where(bundle => bundle.ReferenceTolerances.Any(tolerance => tolerance.ToleranceId == referenceId)).ToList();
        foreach (var measurementBundle in affectedBundles)
        {
            measurementBundle.ReferenceTolerances.RemoveAll(tolerance => tolerance.ToleranceId == referenceId);
            await _measurementService.UpdateMeasurementBundle(measurementBundle);
        }

        var exists = await Database.DeleteReferenceConfig(VaultId, referenceId);
        
        OnReferencesChanged?.Invoke();

        return exists;
    }

    // Binding Management
    public async Task<List<StoredReferenceTolerance>?> GetStoredReferencesForBundle(string bundleId)
    {
        var bundle = await _measurementService.GetMeasurementBundle(bundleId);

        // Returns copies of the bundle's links in their stored order. An unknown bundle gives an
        // empty list rather than null.
        return bundle?.ReferenceTolerances.Select(storedReference => new StoredReferenceTolerance
        {
            ToleranceId = storedReference.ToleranceId,
            IsActive = storedReference.IsActive,
        }).ToList() ?? new List<StoredReferenceTolerance>();
    }

    public async Task UpdateStoredReferencesForBundle(string bundleId, List<StoredReferenceTolerance> storedReferences)
    {
        var bundle = await _measurementService.GetMeasurementBundle(bundleId);

        if (bundle == null) return;

        // Replaces the whole link list with copies of the given entries, so later changes to the
        // caller's list or objects do not reach the bundle. Order and any repeated ids are kept as
        // given.
        bundle.ReferenceTolerances = storedReferences.Select(storedReference => new StoredReferenceTolerance
        {
            ToleranceId = storedReference.ToleranceId,
            IsActive = storedReference.IsActive
        }).ToList();

        await _measurementService.UpdateMeasurementBundle(bundle);

        OnReferencesChanged?.Invoke();
    }

    public async Task<List<ReferenceTolerance>> GetReferencesForBundle(string bundleId)
    {
        var result = new List<ReferenceTolerance>();

        var storedReferences = await GetStoredReferencesForBundle(bundleId);

        // Resolves each link through GetReference in link order. Links whose config no longer
        // exists are skipped, so the result can be shorter than the link list.
        foreach (var storedReference in storedReferences)
        {
            var reference = await GetReference(storedReference.ToleranceId);
            if (reference != null)
            {
                result.Add(reference);
            }
        }

        return result;
    }

    public async Task AddReferenceToBundle(string bundleId, StoredReferenceTolerance storedReference, int? index = null)
    {
        var bundle = await _measurementService.GetMeasurementBundle(bundleId);

        if (bundle == null) return;

        // A reference that is already linked stays where it is, and nothing is saved.
        if (bundle.ReferenceTolerances.Any(reference => reference.ToleranceId == storedReference.ToleranceId))
        {
            return;
        }

        // The index is clamped into 0..Count. With 3 links, index 7 becomes 3 (append), -2 becomes
        // 0, and no index appends.
        var insertIndex = index.HasValue ? Math.Clamp(index.Value, 0, bundle.ReferenceTolerances.Count) : bundle.ReferenceTolerances.Count;
        bundle.ReferenceTolerances.Insert(insertIndex, new StoredReferenceTolerance
        {
            ToleranceId = storedReference.ToleranceId,
            IsActive = storedReference.IsActive,
        });

        await _measurementService.UpdateMeasurementBundle(bundle);

        OnReferencesChanged?.Invoke();
    }

    public async Task RemoveReferenceFromBundle(string bundleId, string referenceId)
    {
        var bundle = await _measurementService.GetMeasurementBundle(bundleId);

        if (bundle == null) return;

        var removedCount = bundle.ReferenceTolerances.RemoveAll(reference => reference.ToleranceId == referenceId);

        // The save and the event happen only when at least one link was removed.
        if (removedCount > 0)
        {
            await _measurementService.UpdateMeasurementBundle(bundle);

            OnReferencesChanged?.Invoke();
        }
    }

    public async Task<List<ReferenceTolerance>> GetActiveReferencesForBundle(string bundleId)
    {
        var result = new List<ReferenceTolerance>();

        var storedReferences = await GetStoredReferencesForBundle(bundleId);

        // Works like GetReferencesForBundle but keeps only links flagged active.
        foreach (var storedReference in storedReferences.Where(reference => reference.IsActive))
        {
            var reference = await GetReference(storedReference.ToleranceId);
      
            if (reference != null)
            {
                result.Add(reference);
            }
        }

        return result;
    }

    public async Task<bool> ExportReference(string referenceId)
    {
        var reference = await GetReference(referenceId);
        
        if (reference == null)
            return false;

        // Returns false when the reference is unknown or the save dialog gives no path.
        var filePath = await _filePickerService.SaveFileAsync(new FileSaveOptions
        {
            Title = "Export Reference Tolerance",
            DefaultFileName = $"{reference.Name}.tolerance",
            Filter = ToleranceFileFilter
        });

        if (string.IsNullOrEmpty(filePath))
            return false;

        // Only the name, manual flag, measurement id and values are copied, so the file carries no
        // identifier or other fields.
        var exportEntity = new ReferenceTolerance
        {
            Name = reference.Name,
            IsManual = reference.IsManual,
            MeasurementId = reference.MeasurementId,
            Values = reference.Values,
        };

        // BsonMapper turns the entity into a BSON document, and LiteDB's JsonSerializer writes it
        // as unindented JSON, which is the form ImportReference parses back.
        var json = JsonSerializer.Serialize(BsonMapper.Global.ToDocument(exportEntity), false);
        await File.WriteAllTextAsync(filePath, json);

        return true;
    }

    public async Task<ReferenceTolerance?> ImportReference()
    {
        var filePath = await _filePickerService.PickFilesAsync(new FilePickerOptions
        {
            Title = "Import Reference Tolerance",
            AllowMultiple = false,
            Filter = ToleranceFileFilter
        });

        // Only the first picked path is used. No selection, or a path that no longer exists,
        // returns null.
        if (filePath.Count == 0) return null;

        if (!File.Exists(filePath[0]))
            return null;

        var json = await File.ReadAllTextAsync(filePath[0]);
        
        BsonValue parsed;
        try
        {
            // Malformed JSON throws LiteException and returns null. A valid JSON value that is not
            // an object is rejected by the check below.
            parsed = JsonSerializer.Deserialize(json);
        }
        catch (LiteException)
        {
            return null;
        }

        if (parsed is not BsonDocument doc)
            return null;

        var tolerance = BsonMapper.Global.ToObject<ReferenceTolerance>(doc);

        // The identifier is cleared so any id in the file is not reused, and the import is made
        // visible in the global manager. CreateReference then stores it, caches it and raises the
        // event.
        tolerance.Identifier = null;
        tolerance.VisibleInGlobalReferenceManager = true;

        return await CreateReference(tolerance);
    }
}
