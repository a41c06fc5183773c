/*
 * Stands in for a formula store that holds nothing: reads return empty collections or null,
 * creates return their argument unchanged, updates complete at once and deletes report false.
 * Nothing is kept between calls, so a column or rule passed to a create method can't be read back
 * afterwards.
 */
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;

namespace Zalralix.Services;

public class NoOpFormulaService : IFormulaService
{
    /// <summary>
    /// Handlers are discarded on add and remove, so subscribers are never notified.
    /// </summary>
    public event Action? OnFormulasChanged
    {
        add { }
        remove { }
    }

    public System.Threading.Tasks.Task<IEnumerable<FormulaColumn>> GetAllFormulaColumns()
        => System.Threading.Tasks.Task.FromResult(Array.Empty<FormulaColumn>().AsEnumerable());
    public System.Threading.Tasks.Task<FormulaColumn?> GetFormulaColumn(string formulaColumnId)
        => System.Threading.Tasks.Task.FromResult<FormulaColumn?>(null);
    /// <summary>
    /// The same instance comes back without being stored, so the caller sees success but a later
    /// GetFormulaColumn with its id still returns null.
    /// </summary>
    public System.Threading.Tasks.Task<FormulaColumn> CreateFormulaColumn(FormulaColumn column)
        => System.Threading.Tasks.Task.FromResult(column);
    public System.Threading.Tasks.Task UpdateFormulaColumn(FormulaColumn column)
        => System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// False means nothing was found to delete, which holds because nothing is ever stored.
    /// </summary>
    public System.Threading.Tasks.Task<bool> DeleteFormulaColumn(string formulaColumnId)
        => System.Threading.Tasks.Task.FromResult(false);
    public System.Threading.Tasks.Task<IEnumerable<FormulaRowRule>> GetAllRowRules()
        => System.Threading.Tasks.Task.FromResult(Array.Empty<FormulaRowRule>().AsEnumerable());
    public System.Threading.Tasks.Task<FormulaRowRule?> GetRowRule(string rowRuleId)
        => System.Threading.Tasks.Task.FromResult<FormulaRowRule?>(null);
    public System.Threading.Tasks.Task<FormulaRowRule> CreateRowRule(FormulaRowRule rule)
        => System.Threading.Tasks.Task.FromResult(rule);
    public System.Threading.Tasks.Task UpdateRowRule(FormulaRowRule rule)
        => System.Threading.Tasks.Task.CompletedTask;
    public System.Threading.Tasks.Task<bool> DeleteRowRule(string rowRuleId)
        => System.Threading.Tasks.Task.FromResult(false);

    /// <summary>
    /// Each call builds a new empty list, so a caller that changes the result affects no other
    /// caller.
    /// </summary>
    public System.Threading.Tasks.Task<List<StoredFormulaColumn>> GetStoredFormulaColumnsForBundle(string bundleId)
        => System.Threading.Tasks.Task.FromResult(new List<StoredFormulaColumn>());
    /// <summary>
    /// The given columns are dropped, so a following GetStoredFormulaColumnsForBundle for the same
    /// bundle id still returns an empty list.
    /// </summary>
    public System.Threading.Tasks.Task UpdateStoredFormulaColumnsForBundle(string bundleId, List<StoredFormulaColumn> storedColumns)
        => System.Threading.Tasks.Task.CompletedTask;
    public System.Threading.Tasks.Task<List<FormulaColumn>> GetActiveFormulaColumnsForBundle(MeasurementBundle bundle)
        => System.Threading.Tasks.Task.FromResult(new List<FormulaColumn>());
    public System.Threading.Tasks.Task<List<StoredFormulaRowRule>> GetStoredRowRulesForBundle(string bundleId)
        => System.Threading.Tasks.Task.FromResult(new List<StoredFormulaRowRule>());
    public System.Threading.Tasks.Task UpdateStoredRowRulesForBundle(string bundleId, List<StoredFormulaRowRule> storedRules)
        => System.Threading.Tasks.Task.CompletedTask;
    public System.Threading.Tasks.Task<List<FormulaRowRule>> GetActiveRowRulesForBundle(MeasurementBundle bundle)
        => System.Threading.Tasks.Task.FromResult(new List<FormulaRowRule>());
}
