using Jalsavo.DataVault.Entities.Business.Storage;

namespace Jalsavo.Vault.Database;

/// <summary>
/// Managed-storage persistence of per-measurement size entries.
/// </summary>
public interface IStorageDbService
{
    Task<List<MeasurementSizeEntry>> GetSizeEntries(string vaultId);
    Task<List<MeasurementSizeEntry>> GetSizeEntriesForBundle(string vaultId, string bundleId);

    /// <summary>Insert or replace the size rows for the supplied entries.</summary>
    Task UpsertSizeEntries(string vaultId, IReadOnlyCollection<MeasurementSizeEntry> entries);

    /// <summary>Drop size rows for the listed measurements. Returns the
    /// number of rows removed.</summary>
    Task<int> DeleteSizeEntries(string vaultId, IReadOnlyCollection<string> measurementIds);
    /// <summary>
    /// Returns the count removed, so zero means the bundle had no size rows.
    /// </summary>
    Task<int> DeleteSizeEntriesForBundle(string vaultId, string bundleId);

    /// <summary>Drop every size row scoped to the given vault.</summary>
    Task<int> ClearSizeEntries(string vaultId);
}
