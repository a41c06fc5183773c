using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Jalsavo.Vault.Database;

/// <summary>
/// Stores saved reference-tolerance analysis configurations for each vault.
/// </summary>
public interface IComparisonDbService
{
    /// <summary>Returns all saved analysis configurations in save order.</summary>
    Task<IEnumerable<ReferenceTolerance>> GetReferenceConfigs(string vaultId);

    /// <summary>Returns one analysis configuration, or null if it doesn't exist.</summary>
    Task<ReferenceTolerance?> GetReferenceConfig(string vaultId, string id);

    /// <summary>Saves a new analysis configuration and returns the stored entity.</summary>
    Task<ReferenceTolerance> AddReferenceConfig(string vaultId, ReferenceTolerance config);

    /// <summary>Updates an existing analysis configuration (node position changes).</summary>
    Task UpdateReferenceConfig(string vaultId, ReferenceTolerance config);

    /// <summary>Deletes an analysis configuration. Returns true if it existed.</summary>
    Task<bool> DeleteReferenceConfig(string vaultId, string id);
}
