using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Database;
using Zalralix.Services;
using Zalralix.Services.Provenance;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// Gives access to formula columns and row rules stored in the database.
/// </summary>
public class FormulaService : IFormulaService
{
	/// <summary>
	/// Both caches live for the lifetime of this instance and are only emptied by Reset or a delete
	/// of that identifier; a change written to the database by other code is not seen here until
	/// then.
	/// </summary>
	private readonly IDbProvider dbProvider;
	private readonly IProvenanceSource? provenance;
	private readonly Dictionary<string, FormulaColumn> _columnCache = new();
	private readonly Dictionary<string, FormulaRowRule> _ruleCache = new();

	private IFormulaDbService Database => dbProvider.FormulaDb;
	private string VaultId => dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");

	public FormulaService(IDbProvider dbProvider, IProvenanceSource? provenance = null)
	{
		this.dbProvider = dbProvider;
		this.provenance = provenance;
	}
	
	/// <summary>
	/// Raised when formulas are changed (create, update, or delete).
	/// </summary>
	public event Action? OnFormulasChanged;
	
	/// <summary>
	/// Clears any cached formula columns and row rules.
	/// </summary>
	public void Reset()
	{
		_columnCache.Clear();
		_ruleCache.Clear();
	}
	
	/// <summary>
	/// Retrieves every available formula column.
	/// </summary>
	public async Task<IEnumerable<FormulaColumn>> GetAllFormulaColumns()
	{
		// This always reads from the database and neither uses nor fills the cache.
		return await Database.GetFormulaColumns(VaultId);
	}
	
	/// <summary>
	/// Retrieves a formula column by its identifier.
	/// </summary>
	public async Task<FormulaColumn?> GetFormulaColumn(string formulaColumnId)
	{
		// Lookups that return null are not cached, so asking for a missing identifier hits the
		// database every time.
		if (_columnCache.TryGetValue(formulaColumnId, out var cached))
		{
			return cached;
		}
		
		var column = await Database.GetFormulaColumn(VaultId, formulaColumnId);
		
		if (column != null)
		{
			_columnCache[formulaColumnId] = column;
		}
		
		return column;
	}
	
	/// <summary>
	/// Creates a new formula column with the supplied details.
	/// </summary>
	public async Task<FormulaColumn> CreateFormulaColumn(FormulaColumn column)
	{
		// Provenance supplied by the caller is kept; a create record is made only when none is
		// set.
		column.Provenance ??= DefinitionChanges.ForCreate(provenance);
		var created = await Database.AddFormulaColumn(VaultId, column);
		
		// Only created columns that have an identifier can be cached, since the cache is keyed by
		// it.
		if (created.Identifier != null)
		{
			_columnCache[created.Identifier] = created;
		}
		
		OnFormulasChanged?.Invoke();
		
		return created;
	}
	
	/// <summary>
	/// Updates an existing formula column.
	/// </summary>
	public async Task UpdateFormulaColumn(FormulaColumn column)
	{
		// A column without an identifier cannot be matched to a stored one, so the update is
		// skipped silently and no change event is raised.
		if (string.IsNullOrEmpty(column.Identifier))
		{
			return;
		}
		
		// The stored version is read directly from the database rather than from the cache, so the
		// change history compares against what is persisted, which may be null if the column is
		// missing.
		var previous = await Database.GetFormulaColumn(VaultId, column.Identifier);
		column.Provenance = DefinitionChanges.ForUpdate(provenance, previous, column, previous?.Provenance);
		
		await Database.UpdateFormulaColumn(VaultId, column);
		// The cache takes the caller's instance, so later changes the caller makes to that object
		// show up in GetFormulaColumn results without being saved.
		_columnCache[column.Identifier] = column;
		OnFormulasChanged?.Invoke();
	}
	
	/// <summary>
	/// Deletes a formula column and removes references from all measurement bundles.
	/// </summary>
	public async Task<bool> DeleteFormulaColumn(string formulaColumnId)
	{
		// The cache entry is dropped before anything else, so even if a later step throws, the
		// next read goes to the database instead of returning the deleted column.
		_columnCache.Remove(formulaColumnId);
		
		var bundles = await Measurements.GetMeasurementBundles(VaultId);
		
		// Only bundles that actually reference the column are written back, so deleting an unused
		// column causes no bundle updates.
		foreach (var bundle in bundles.Where(bundle => bundle.FormulaColumns.Any(stored => stored.FormulaColumnId == formulaColumnId)))
		{
			bundle.FormulaColumns.RemoveAll(stored => stored.FormulaColumnId == formulaColumnId);
			await Measurements.UpdateMeasurementBundle(VaultId, bundle);
		}
		
		// Bundle references are cleared before the column itself is deleted, so bundles never
		// point at a column that no longer exists; if a bundle update fails, the column stays in
		// place.
		var deleted = await Database.DeleteFormulaColumn(VaultId, formulaColumnId);
		OnFormulasChanged?.Invoke();
		
		return deleted;
	}
	
	/// <summary>
	/// Retrieves every available formula row rule.
	/// </summary>
	public async Task<IEnumerable<FormulaRowRule>> GetAllRowRules()
	{
		return await Database.GetRowRules(VaultId);
	}
	
	/// <summary>
	/// Retrieves a row rule by its identifier.
	/// </summary>
	public async Task<FormulaRowRule?> GetRowRule(string rowRuleId)
	{
		if (_ruleCache.TryGetValue(rowRuleId, out var cached))
		{
			return cached;
		}
		
		var rule = await Database.GetRowRule(VaultId, rowRuleId);
		
		if (rule != null)
		{
			_ruleCache[rowRuleId] = rule;
		}
		
		return rule;
	}
	
	/// <summary>
	/// Creates a new formula row rule.
	/// </summary>
	public async Task<FormulaRowRule> CreateRowRule(FormulaRowRule rule)
	{
		rule.Provenance ??= DefinitionChanges.ForCreate(provenance);
		var created = await Database.AddRowRule(VaultId, rule);
		
		if (created.Identifier != null)
		{
			_ruleCache[created.Identifier] = created;
		}
		
		OnFormulasChanged?.Invoke();
		
		return created;
	}
	
	/// <summary>
	/// Updates an existing formula row rule.
	/// </summary>
	public async Task UpdateRowRule(FormulaRowRule rule)
	{
		if (string.IsNullOrEmpty(rule.Identifier))
		{
			return;
		}
		
		var previous = await Database.GetRowRule(VaultId, rule.Identifier);
		rule.Provenance = DefinitionChanges.ForUpdate(provenance, previous, rule, previous?.Provenance);
		
		await Database.UpdateRowRule(VaultId, rule);
		_ruleCache[rule.Identifier] = rule;
		OnFormulasChanged?.Invoke();
	}
	
	/// <summary>
	/// Deletes a formula row rule and removes references from all measurement bundles.
	/// </summary>
	public async Task<bool> DeleteRowRule(string rowRuleId)
	{
		// Same order as for columns: evict the cache, strip references from every bundle, then
		// delete the rule.
		_ruleCache.Remove(rowRuleId);
		
		var bundles = await Measurements.GetMeasurementBundles(VaultId);
		
		foreach (var bundle in bundles.Where(bundle => bundle.FormulaRowRules.Any(stored => stored.RowRuleId == rowRuleId)))
		{
			bundle.FormulaRowRules.RemoveAll(stored => stored.RowRuleId == rowRuleId);
			await Measurements.UpdateMeasurementBundle(VaultId, bundle);
		}
		
		var deleted = await Database.DeleteRowRule(VaultId, rowRuleId);
		OnFormulasChanged?.Invoke();
		
		return deleted;
	}
	
	/// <summary>
	/// Retrieves stored formula column configurations for a measurement bundle.
	/// </summary>
	public async Task<List<StoredFormulaColumn>> GetStoredFormulaColumnsForBundle(string bundleId)
	{
		var bundle = await Measurements.GetMeasurementBundle(VaultId, bundleId);
		
		// A missing bundle yields an empty list rather than null. The entries are copied, so
		// editing the result does not change the loaded bundle.
		return bundle?.FormulaColumns.Select(stored => new StoredFormulaColumn
		{
			FormulaColumnId = stored.FormulaColumnId,
			IsActive = stored.IsActive
		}).ToList() ?? new List<StoredFormulaColumn>();
	}
	
	/// <summary>
	/// Updates stored formula column configurations for a measurement bundle.
	/// </summary>
	public async Task UpdateStoredFormulaColumnsForBundle(string bundleId, List<StoredFormulaColumn> storedColumns)
	{
		var bundle = await Measurements.GetMeasurementBundle(VaultId, bundleId);
		
		if (bundle == null)
		{
			return;
		}
		
		// The whole list is replaced, so the order and contents given by the caller become the
		// bundle's configuration; duplicates are kept as given.
		bundle.FormulaColumns = storedColumns.Select(stored => new StoredFormulaColumn
		{
			FormulaColumnId = stored.FormulaColumnId,
			IsActive = stored.IsActive
		}).ToList();
		await Measurements.UpdateMeasurementBundle(VaultId, bundle);
		OnFormulasChanged?.Invoke();
	}
	
	/// <summary>
	/// Gets the active formula columns for a measurement bundle.
	/// </summary>
	public async Task<List<FormulaColumn>> GetActiveFormulaColumnsForBundle(MeasurementBundle bundle)
	{
		var columns = new List<FormulaColumn>();
		
		// Only active entries are resolved, in bundle order; entries whose column no longer exists
		// are skipped, so the result can be shorter than the active count.
		foreach (var stored in bundle.FormulaColumns.Where(stored => stored.IsActive))
		{
			var column = await GetFormulaColumn(stored.FormulaColumnId);
			
			if (column != null)
			{
				columns.Add(column);
			}
		}
		
		return columns;
	}
	
	/// <summary>
	/// Retrieves stored formula row rule configurations for a measurement bundle.
	/// </summary>
	public async Task<List<StoredFormulaRowRule>> GetStoredRowRulesForBundle(string bundleId)
	{
		var bundle = await Measurements.GetMeasurementBundle(VaultId, bundleId);
		
		return bundle?.FormulaRowRules.Select(stored => new StoredFormulaRowRule
		{
			RowRuleId = stored.RowRuleId,
			IsActive = stored.IsActive
		}).ToList() ?? new List<StoredFormulaRowRule>();
	}
	
	/// <summary>
	/// Updates stored formula row rule configurations for a measurement bundle.
	/// </summary>
	public async Task UpdateStoredRowRulesForBundle(string bundleId, List<StoredFormulaRowRule> storedRules)
	{
		var bundle = await Measurements.GetMeasurementBundle(VaultId, bundleId);
		
		if (bundle == null)
		{
			return;
		}
		
		bundle.FormulaRowRules = storedRules.Select(stored => new StoredFormulaRowRule
		{
			RowRuleId = stored.RowRuleId,
			IsActive = stored.IsActive
		}).ToList();
		await Measurements.UpdateMeasurementBundle(VaultId, bundle);
		OnFormulasChanged?.Invoke();
	}
	
	/// <summary>
	/// Gets the active formula row rules for a measurement bundle.
	/// </summary>
	public async Task<List<FormulaRowRule>> GetActiveRowRulesForBundle(MeasurementBundle bundle)
	{
		var rules = new List<FormulaRowRule>();
		
		foreach (var stored in bundle.FormulaRowRules.Where(stored => stored.IsActive))
		{
			var rule = await GetRowRule(stored.RowRuleId);
			
			if (rule != null)
			{
				rules.Add(rule);
			}
		}
		
		return rules;
	}
	
	private IMeasurementsDbService Measurements => dbProvider.MeasurementsDb;
}
