/*
 * Declares vault-scoped persistence for formula columns and row rules. Both follow the same shape:
 * list, lookup by id, add, update and delete, with the vault id passed first to each call.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Jalsavo.Vault.Database;

public interface IFormulaDbService
{
    Task<IEnumerable<FormulaColumn>> GetFormulaColumns(string vaultId);
    /// <summary>
    /// The result is nullable, so callers must handle an id that has no column.
    /// </summary>
    Task<FormulaColumn?> GetFormulaColumn(string vaultId, string id);
    Task<FormulaColumn> AddFormulaColumn(string vaultId, FormulaColumn column);
    Task UpdateFormulaColumn(string vaultId, FormulaColumn column);
    Task<bool> DeleteFormulaColumn(string vaultId, string id);

    Task<IEnumerable<FormulaRowRule>> GetRowRules(string vaultId);
    Task<FormulaRowRule?> GetRowRule(string vaultId, string id);
    Task<FormulaRowRule> AddRowRule(string vaultId, FormulaRowRule rule);
    Task UpdateRowRule(string vaultId, FormulaRowRule rule);
    Task<bool> DeleteRowRule(string vaultId, string id);
}
