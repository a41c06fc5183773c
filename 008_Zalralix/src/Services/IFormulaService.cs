/*
 * Declares two parallel groups of operations for formula columns and row rules: a catalog keyed by
 * string ids, and per-bundle bindings that are read and replaced by bundle id, with the active
 * definitions resolved from a whole MeasurementBundle.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;

namespace Zalralix.Services;

/// <summary>
/// CRUD + catalog + per-bundle binding for formula columns and row rules,
/// with a change event.
/// </summary>
public interface IFormulaService
{
    /// <summary>
    /// Carries no argument, so a listener cannot tell from the event alone which column or rule
    /// changed.
    /// </summary>
    event Action? OnFormulasChanged;

    #region catalog

    Task<IEnumerable<FormulaColumn>> GetAllFormulaColumns();
    Task<FormulaColumn?> GetFormulaColumn(string formulaColumnId);
    Task<FormulaColumn> CreateFormulaColumn(FormulaColumn column);
    Task UpdateFormulaColumn(FormulaColumn column);
    Task<bool> DeleteFormulaColumn(string formulaColumnId);

    Task<IEnumerable<FormulaRowRule>> GetAllRowRules();
    Task<FormulaRowRule?> GetRowRule(string rowRuleId);
    Task<FormulaRowRule> CreateRowRule(FormulaRowRule rule);
    Task UpdateRowRule(FormulaRowRule rule);
    Task<bool> DeleteRowRule(string rowRuleId);

    #endregion

    #region per-bundle binding

    Task<List<StoredFormulaColumn>> GetStoredFormulaColumnsForBundle(string bundleId);
    /// <summary>
    /// Takes the whole list for the bundle rather than a single stored column.
    /// </summary>
    Task UpdateStoredFormulaColumnsForBundle(string bundleId, List<StoredFormulaColumn> storedColumns);
    Task<List<FormulaColumn>> GetActiveFormulaColumnsForBundle(MeasurementBundle bundle);

    Task<List<StoredFormulaRowRule>> GetStoredRowRulesForBundle(string bundleId);
    Task UpdateStoredRowRulesForBundle(string bundleId, List<StoredFormulaRowRule> storedRules);
    Task<List<FormulaRowRule>> GetActiveRowRulesForBundle(MeasurementBundle bundle);

    #endregion

    /// <summary>
    /// The default body is empty, so an implementer that does not override it gets a no-op.
    /// </summary>
    public void Reset() { }
}
