using Jalsavo.DataVault.Entities.Business.Topography;

namespace Jalsavo.Vault.Database;

/// <summary>
/// Topography analysis result persistence, keyed by source metric id.
/// </summary>
public interface ITopographyDbService
{
    /// <summary>
    /// Keyed dictionary, so one stored result per key for a source metric.
    /// </summary>
    Task<Dictionary<string, TopographyResult>> GetResultsForSource(string vaultId, string sourceMetricId);
    /// <summary>
    /// Replaces any stored result with the same key instead of adding a second.
    /// </summary>
    Task UpsertResult(string vaultId, TopographyResult result);
    Task<int> DeleteResultsForSource(string vaultId, string sourceMetricId);
}
