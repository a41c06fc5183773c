using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// Service for managing reference tolerances in the comparison system.
/// </summary>
public interface IComparisonService
{
    /// <summary>
    /// Fired when any reference is created, updated, or deleted.
    /// </summary>
    event Action OnReferencesChanged;

    #region Reference CRUD Operations

    /// <summary>
    /// Gets all available reference tolerances.
    /// </summary>
    Task<IEnumerable<ReferenceTolerance>> GetAllReferences();

    /// <summary>
    /// Gets a specific reference by ID.
    /// </summary>
    Task<ReferenceTolerance?> GetReference(string referenceId);

    /// <summary>
    /// Creates a new reference tolerance.
    /// </summary>
    Task<ReferenceTolerance> CreateReference(ReferenceTolerance reference);

    /// <summary>
    /// Updates an existing reference tolerance.
    /// </summary>
    Task UpdateReference(ReferenceTolerance reference);

    /// <summary>
    /// Deletes a reference tolerance.
    /// </summary>
    Task<bool> DeleteReference(string referenceId);

    #endregion

    #region Bundle Integration

    /// <summary>
    /// Gets stored reference tolerances for a specific bundle.
    /// </summary>
    Task<List<StoredReferenceTolerance>> GetStoredReferencesForBundle(string bundleId);

    /// <summary>
    /// Updates stored reference tolerances for a specific bundle.
    /// </summary>
    Task UpdateStoredReferencesForBundle(string bundleId, List<StoredReferenceTolerance> storedReferences);

    /// <summary>
    /// Gets full reference tolerances for a specific bundle.
    /// </summary>
    Task<List<ReferenceTolerance>> GetReferencesForBundle(string bundleId);
    
    /// <summary>
    /// Adds a single reference to a bundle with specified order.
    /// </summary>
    Task AddReferenceToBundle(string bundleId, StoredReferenceTolerance storedReference, int? index = null);
    
    /// <summary>
    /// Removes a reference from a bundle.
    /// </summary>
    Task RemoveReferenceFromBundle(string bundleId, string referenceId);
    
    /// <summary>
    /// Gets the active references for a bundle.
    /// </summary>
    Task<List<ReferenceTolerance>> GetActiveReferencesForBundle(string bundleId);

    #endregion

    #region Import/Export

    /// <summary>
    /// Exports a reference tolerance to JSON file.
    /// </summary>
    Task<bool> ExportReference(string referenceId);

    /// <summary>
    /// Imports a reference tolerance from JSON file.
    /// </summary>
    Task<ReferenceTolerance?> ImportReference();

    #endregion
    
    /// <summary>
    /// Default interface implementation: implementers that do not override Reset get a method that
    /// does nothing.
    /// </summary>
    void Reset() { }
}
