/*
 * A dialog that lists all formula columns and row rules, filters them by a case-insensitive name
 * search, and lets the user attach or detach each one for the bundle given by BundleId, or delete
 * it everywhere after a confirmation. Load fetches both full lists plus the bundle's stored
 * entries, and turns the stored ids into the two attached-id sets. The attach and detach methods
 * check those sets, then read the bundle's stored list, change it, write it back, and only then
 * update the set.
 */
using CorUI;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.Vault.Formulas;

namespace Zalralix.Components.Formulas;

public partial class FormulaPicker : CorDialog
{
	[Inject]
	private IStringLocalizer<Global> L { get; set; } = default!;

	[Inject]
	private IFormulaService FormulaService { get; set; } = default!;

	[Inject]
	private IAlertService AlertService { get; set; } = default!;

	[Parameter]
	public string? BundleId { get; set; }

	[Parameter]
	public MetricAliasMap? Aliases { get; set; }

	// When the picker is opened with the calling bundle's alias map, every formula is rendered in its
	// human-readable form instead of the raw identifier form.
	private string Display(string formula) =>
		Aliases != null ? FormulaIdentifiers.ToDisplay(formula, Aliases) : formula;

	public override string Title { get; set; } = "Formula Columns";
	public override int Width { get; set; } = 500;
	public override int Height { get; set; } = 500;

	private List<FormulaColumn> _columns = new();
	private List<FormulaRowRule> _rules = new();
	/// <summary>
	/// Ids stored for BundleId. Without a bundle they stay empty, so every item looks unattached
	/// and attach or detach do nothing.
	/// </summary>
	private HashSet<string> _attachedColumnIds = new();
	private HashSet<string> _attachedRuleIds = new();
	private string _searchQuery = "";

	/// <summary>
	/// A blank or whitespace query shows everything; otherwise the match is a substring, e.g. "tot"
	/// matches "Total Cost".
	/// </summary>
	private IEnumerable<FormulaColumn> FilteredColumns =>
		string.IsNullOrWhiteSpace(_searchQuery)
			? _columns
			: _columns.Where(column => column.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase));

	private IEnumerable<FormulaRowRule> FilteredRules =>
		string.IsNullOrWhiteSpace(_searchQuery)
			? _rules
			: _rules.Where(rule => rule.Name.Contains(_searchQuery, StringComparison.OrdinalIgnoreCase));

	protected override async Task OnInitializedAsync()
	{
		await Load();
	}

	private async Task Load()
	{
		_columns = (await FormulaService.GetAllFormulaColumns()).ToList();
		_rules = (await FormulaService.GetAllRowRules()).ToList();

		// Attachment state is read only when a bundle is given; otherwise both sets keep their
		// current contents.
		if (!string.IsNullOrEmpty(BundleId))
		{
			var storedColumns = await FormulaService.GetStoredFormulaColumnsForBundle(BundleId);
			_attachedColumnIds = storedColumns.Select(stored => stored.FormulaColumnId).ToHashSet();

			var storedRules = await FormulaService.GetStoredRowRulesForBundle(BundleId);
			_attachedRuleIds = storedRules.Select(stored => stored.RowRuleId).ToHashSet();
		}

		StateHasChanged();
	}

	private async Task AttachColumn(FormulaColumn column)
	{
		// No bundle, no identifier, or already attached makes this a no-op, so the same id is
		// never appended twice by this dialog.
		if (string.IsNullOrEmpty(BundleId) || column.Identifier is null || _attachedColumnIds.Contains(column.Identifier))
			return;

		// The stored list is re-read instead of being rebuilt from the local set, so the other
		// entries and their IsActive values are written back as the service returned them.
		var storedColumns = await FormulaService.GetStoredFormulaColumnsForBundle(BundleId);
		storedColumns.Add(new StoredFormulaColumn { FormulaColumnId = column.Identifier, IsActive = true });
		await FormulaService.UpdateStoredFormulaColumnsForBundle(BundleId, storedColumns);
		_attachedColumnIds.Add(column.Identifier);
	}

	private async Task DetachColumn(FormulaColumn column)
	{
		if (string.IsNullOrEmpty(BundleId) || column.Identifier is null || !_attachedColumnIds.Contains(column.Identifier))
			return;

		var storedColumns = await FormulaService.GetStoredFormulaColumnsForBundle(BundleId);
		// RemoveAll drops every stored entry with this id, duplicates included.
		storedColumns.RemoveAll(entry => entry.FormulaColumnId == column.Identifier);
		await FormulaService.UpdateStoredFormulaColumnsForBundle(BundleId, storedColumns);
		_attachedColumnIds.Remove(column.Identifier);
	}

	private async Task DeleteColumn(FormulaColumn column)
	{
		if (column.Identifier is null)
			return;

		// Deletion affects every bundle, so it needs an explicit confirmation; declining returns
		// before anything changes.
		var confirmed = await AlertService.ShowConfirm(
			L["Delete formula column?"],
			L["\"{0}\" will be permanently deleted for every table that uses it.", column.Name],
			new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger });
		if (!confirmed)
			return;

		await FormulaService.DeleteFormulaColumn(column.Identifier);
		// A full reload refreshes both lists and both attached sets, since the deleted column may
		// have been attached.
		await Load();
	}

	private async Task AttachRule(FormulaRowRule rule)
	{
		// The same guard as for columns applies: no bundle, no identifier, or already attached
		// means no-op.
		if (string.IsNullOrEmpty(BundleId) || rule.Identifier is null || _attachedRuleIds.Contains(rule.Identifier))
			return;

		var storedRules = await FormulaService.GetStoredRowRulesForBundle(BundleId);
		storedRules.Add(new StoredFormulaRowRule { RowRuleId = rule.Identifier, IsActive = true });
		await FormulaService.UpdateStoredRowRulesForBundle(BundleId, storedRules);
		_attachedRuleIds.Add(rule.Identifier);
	}

	private async Task DetachRule(FormulaRowRule rule)
	{
		if (string.IsNullOrEmpty(BundleId) || rule.Identifier is null || !_attachedRuleIds.Contains(rule.Identifier))
			return;

		var storedRules = await FormulaService.GetStoredRowRulesForBundle(BundleId);
		storedRules.RemoveAll(entry => entry.RowRuleId == rule.Identifier);
		await FormulaService.UpdateStoredRowRulesForBundle(BundleId, storedRules);
		_attachedRuleIds.Remove(rule.Identifier);
	}

	private async Task DeleteRule(FormulaRowRule rule)
	{
		if (rule.Identifier is null)
			return;

		var confirmed = await AlertService.ShowConfirm(
			L["Delete row rule?"],
			L["\"{0}\" will be permanently deleted for every table that uses it.", rule.Name],
			new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger });
		if (!confirmed)
			return;

		await FormulaService.DeleteRowRule(rule.Identifier);
		// The reload drops the deleted rule from the list and from the attached set.
		await Load();
	}
}
