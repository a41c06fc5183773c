using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CorUI;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Helpers;
using Zalralix.Pages;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Categories;

namespace Zalralix.Components.Categories;

/// <summary>
/// Dialog zum Zuordnen von Kategorien. Öffnet sich in zwei Zuständen:
/// - Einzel-Modus: Tabellen-Defaults – alle Datensätze sehen die Defaults, sofern
///   kein abweichender eigener Wert gesetzt ist.
/// - Bulk-Modus: auf eine MeasurementIds-Liste gestellt und weist direkt zu,
///   ohne Defaults oder Tabelle zu berühren.
/// </summary>
public class AssignCategoriesDialog : CorDialog, IDisposable
{
	[Inject]
	private ICategoryService CategoryService { get; set; } = null!;
	[Inject]
	private IStringLocalizer<Zalralix.Global> L { get; set; } = null!;
	[Inject]
	private CorUI.Services.Alert.IAlertService AlertService { get; set; } = null!;

	public override string Title { get; set; } = "";
	public override int Width { get; set; } = 480;
	public override int Height { get; set; } = 520;

	[Parameter]
	public MeasurementBundle? Bundle { get; set; }
	/// <summary>Zuordnungs-Modus (one-shot-Dialog); null = Einzel-Modus (Tabellen-Defaults).</summary>
	[Parameter]
	public IReadOnlyCollection<string>? MeasurementIds { get; set; }
	/// <summary>Instance-IDs je Kategorie, die im Einzel-Modus vor dem aktuellen Tabellen-Default
	/// im Dropdown vorausgewählt werden; null = aktuelle Tabellen-Defaults.</summary>
	[Parameter]
	public Dictionary<string, string>? Preselected { get; set; }
	[Parameter]
	public TaskCompletionSource<bool>? Completion { get; set; }
	/// <summary>
	/// It is left false, so a backdrop click does not close the dialog. Closing goes through
	/// Cancel, Apply or the close button, and Dispose covers the last.
	/// </summary>
	public override bool BackdropDismissable { get; set; }

	/// <summary>
	/// Any non-null list counts as bulk mode, including an empty one. Bundle is only dereferenced
	/// through the null-forgiving operator, so callers must pass it in both modes.
	/// </summary>
	private bool IsBulkMode => MeasurementIds != null;

	private List<Row> _rows = new();
	private List<CategoryInstance> _instances = new();

	protected override async Task OnInitializedAsync()
	{
		Title = IsBulkMode ? L["Assign categories"] : L["Table defaults"];

		// Kinds other than Builtin and InternalTag sort first, then Builtin, then InternalTag.
		// OrderBy is stable, so the service's order is kept within each group.
		var categories = (await CategoryService.GetCategories())
			.OrderBy(category => category.Kind switch
			{
				CategoryKind.ClassificationLabel => 1,
				CategoryKind.AiDataset => 2,
				_ => 0
			})
			.ToList();
		// A null filter loads the instances of all categories at once. Each row narrows them down
		// by CategoryId in SelectableInstances.
		_instances = await CategoryService.GetInstances(null);

		// Vorauswahl: Einzel-Modus zeigt den Tabellen-Default pro Kategorie bereits im Dropdown, ohne etwas
		// an den Datensatz zu schreiben.
		_rows = categories.Select(category =>
		{
			var row = new Row { Category = category };
			if (!IsBulkMode)
			{
				var preselectedId = Preselected?.GetValueOrDefault(category.Identifier);
				var currentId = Bundle!.CategoryDefaults
					.FirstOrDefault(stored => stored.CategoryId == category.Identifier)?.InstanceId;
				// A preselected id takes precedence over the stored default. If neither id matches
				// a loaded instance, the row starts with no instance.
				row.Instance = _instances.FirstOrDefault(instance => instance.Identifier == (preselectedId ?? currentId));

				// Eine vom Default abweichende Vorauswahl gilt als Auswahl und wird beim Anwenden übernommen.
				if (preselectedId != null && row.Instance != null && preselectedId != currentId)
					row.State = RowState.Set;
			}
			return row;
		}).ToList();
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<CorUI.Controls.Page>(0);
		builder.AddComponentParameter(1, "Title", Title);
		builder.AddComponentParameter(2, "ShowDialogCloseButton", true);
		builder.AddComponentParameter(3, "DialogCloseLabel", L["Close"].Value);
		builder.AddComponentParameter(4, "Content", new RenderFragment(content =>
		{
			content.OpenComponent<ErrorBoundary>(0);
			// The ErrorBoundary wraps only the body. A render failure there is contained inside
			// the page, and the close button stays usable.
			content.AddComponentParameter(1, "ChildContent", new RenderFragment(BuildDialogBody));
			content.CloseComponent();
		}));
		builder.CloseComponent();
	}

	private void BuildDialogBody(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "assign-dialog");

		builder.OpenElement(2, "p");
		builder.AddAttribute(3, "class", "hint");
		if (IsBulkMode)
			builder.AddContent(4, LocalizerPlural.Plural(L, MeasurementIds!.Count, "Assign categories to {0} measurement", "Assign categories to {0} measurements"));
		else
			builder.AddContent(5, L["Default applies to all rows without an own assignment."].Value);
		builder.CloseElement();

		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "rows");
		foreach (var row in _rows)
		{
			builder.OpenElement(8, "div");
			// The "clear" class marks rows that Apply will remove. The combobox is replaced by a
			// hint for them, so no value can be picked until the toggle is undone.
			builder.AddAttribute(9, "class", "assign-row " + (row.State == RowState.Clear ? "clear" : ""));

			builder.OpenElement(10, "span");
			builder.AddAttribute(11, "class", "category-label");
			builder.AddAttribute(12, "title", DisplayName(row.Category));
			builder.OpenElement(13, "span");
			builder.AddAttribute(14, "class", "category-icon");
			builder.AddAttribute(15, "style", "color: " + row.Category.Color);
			builder.OpenComponent<LucideIcon>(16);
			builder.AddComponentParameter(17, "Name", row.Category.Icon);
			builder.AddComponentParameter(18, "Size", 14);
			builder.CloseComponent();
			builder.CloseElement();
			builder.AddContent(19, DisplayName(row.Category));
			builder.CloseElement();

			if (row.State == RowState.Clear)
			{
				builder.OpenElement(20, "span");
				builder.AddAttribute(21, "class", "clear-hint");
				builder.AddContent(22, L["Will be removed"].Value);
				builder.CloseElement();
			}
			else
			{
				builder.OpenComponent<Combobox<CategoryInstance>>(23);
				builder.AddComponentParameter(24, "Items", SelectableInstances(row));
				builder.AddComponentParameter(25, "TextSelector", new Func<CategoryInstance, string>(instance => instance.Name));
				builder.AddComponentParameter(26, "Value", row.Instance);
				builder.AddComponentParameter(27, "ValueChanged",
					EventCallback.Factory.Create<CategoryInstance>(this, instance => OnRowValueChanged(row, instance)));
				// Items are matched by Identifier rather than by reference. The instance objects
				// are replaced on every reload, and the current value must still be recognised.
				builder.AddComponentParameter(28, "KeySelector", new Func<CategoryInstance, object?>(instance => instance?.Identifier));
				builder.AddComponentParameter(29, "OnCreateRequested", CreateCallback(row));
				builder.AddComponentParameter(30, "CreateLabel", L["Create"].Value);
				builder.AddComponentParameter(31, "ClearTitle", L["Remove assignment"].Value);
				// In single mode the empty placeholder means "no default". In bulk mode an empty
				// field means the existing per-measurement values are kept.
				builder.AddComponentParameter(32, "Placeholder", IsBulkMode ? L["Keep unchanged"].Value : "");
				builder.AddComponentParameter(33, "Class", "assign-combobox");
				builder.CloseComponent();
			}

			if (IsBulkMode)
			{
				builder.OpenElement(34, "button");
				builder.AddAttribute(35, "class", "icon small " + (row.State == RowState.Clear ? "danger" : ""));
				builder.AddAttribute(36, "title", L["Remove assignment"].Value);
				builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleClear(row)));
				builder.OpenComponent<LucideIcon>(38);
				builder.AddComponentParameter(39, "Size", 18);
				builder.AddComponentParameter(40, "Name", "eraser");
				builder.CloseComponent();
				builder.CloseElement();
			}

			builder.CloseElement();
		}
		builder.CloseElement();

		builder.OpenElement(41, "div");
		builder.AddAttribute(42, "class", "actions");
		builder.OpenComponent<Spacer>(43);
		builder.CloseComponent();
		builder.OpenElement(44, "button");
		builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
		builder.AddContent(46, L["Cancel"].Value);
		builder.CloseElement();
		builder.OpenElement(47, "button");
		builder.AddAttribute(48, "class", "primary");
		builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
		builder.AddContent(50, L["Apply"].Value);
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	/// <summary>Anzeigename einer Kategorie – übersetzt für Builtins, nutzerdefiniert sonst.</summary>
	private string DisplayName(CategoryDefinition category) =>
		category.IsSystem ? L[CategoryManager.SystemNameKey(category.Identifier)] : category.Name;

	/// <summary>Auswählbare Instanzen einer Kategorie – archivierte bleiben weg, außer die aktuell
	/// zugeordnete (Row.Instance). Numerische Kategorien werden nach Zahlenwert sortiert.</summary>
	private List<CategoryInstance> SelectableInstances(Row row)
	{
		// The current instance stays visible even when archived. Otherwise the combobox could not
		// show the value the row already holds.
		var instances = _instances.Where(instance =>
			instance.CategoryId == row.Category.Identifier &&
			(!instance.IsArchived || instance.Identifier == row.Instance?.Identifier));
		// Names without a numeric value get double.MaxValue and sort last. For example, "2", "10",
		// "n/a" stay in that order instead of the text order "10", "2", "n/a".
		return row.Category.IsNumeric
			? instances.OrderBy(instance => CategoryRules.NumericValue(instance.Name) ?? double.MaxValue).ToList()
			: instances.ToList();
	}

	/// <summary>Inline-Create im Dropdown-Footer: holt oder legt eine Instanz mit dem eingegebenen
	/// Namen an und weist sie zu; bei Kategorien, die keine neuen Instanzen erlauben, wird der
	/// Callback gar nicht verdrahtet (vgl. AllowsCreatingInstances).</summary>
	private EventCallback<string> CreateCallback(Row row) =>
		CategoryRules.AllowsCreatingInstances(row.Category)
			? EventCallback.Factory.Create<string>(this, name => OnRowCreateRequested(row, name))
			: default;

	private void OnRowValueChanged(Row row, CategoryInstance? instance)
	{
		row.Instance = instance;
		// Im Bulk-Modus markiert eine echte Zuweisung die Zeile als Set; "keine Zuweisung" ist beim
		// Bulk nur ein Text-Placeholder und gilt daher erst nach Klick auf "Radiergummi" als Clear.
		row.State = instance == null && IsBulkMode ? RowState.Unchanged : RowState.Set;
	}

	private async Task OnRowCreateRequested(Row row, string name)
	{
		CategoryInstance instance;
		try
		{
			instance = await CategoryService.GetOrCreateInstanceByName(row.Category.Identifier, name);
		}
		catch (Exception e)
		{
			// The dialog stays open after an error, so the user can correct the name or pick an
			// existing value.
			await AlertService.ShowError(L["Not possible"], UserMessages.For(e, L));
			return;
		}
		// The list is reloaded so the new instance shows up in SelectableInstances. On failure the
		// method returns before this, and the row keeps its previous value and state.
		_instances = await CategoryService.GetInstances(null);
		OnRowValueChanged(row, instance);
	}

	/// <summary>"Radiergummi"-Toggle im Bulk-Modus: markiert die Zeile als Clear (Entfernen beim
	/// Anwenden) oder ein erneuter Klick hebt das Clear-Flag wieder auf (Unchanged). In beiden Fällen
	/// wird die gewählte Instanz verworfen.</summary>
	private void ToggleClear(Row row)
	{
		if (row.State == RowState.Clear)
		{
			row.State = RowState.Unchanged;
			// Bewusst kein Restore der alten Instanz.
			row.Instance = null;
		}
		else
		{
			row.State = RowState.Clear;
			row.Instance = null;
		}
	}

	private async Task Apply()
	{
		foreach (var row in _rows)
		{
			// Bulk-Modus: Set/Clear wird direkt auf alle ausgewählten Datensätze geschrieben,
			// ohne Defaults/Tabelle zu berühren.
			if (IsBulkMode)
			{
				// A Set row with no instance is skipped here, so only the eraser toggle can remove
				// an assignment in bulk mode.
				if (row.State == RowState.Set && row.Instance != null)
					await CategoryService.AssignToMeasurements(Bundle!, MeasurementIds!, row.Category.Identifier, row.Instance.Identifier);
				else if (row.State == RowState.Clear)
					await CategoryService.AssignToMeasurements(Bundle!, MeasurementIds!, row.Category.Identifier, null);
				continue;
			}

			// Einzel-Modus: ein gewählter oder geänderter Wert landet als Tabellen-Default. Hat sich der
			// Default nicht geändert und wurde keine Auswahl getroffen, bleibt er unberührt.
			if (row.State == RowState.Set || HasDefaultChanged(row))
				await CategoryService.SetBundleDefault(Bundle!, row.Category.Identifier, row.Instance?.Identifier);
		}
		// TrySetResult is used because Dispose also completes the source after Close. The first
		// result wins, so the later false from Dispose never overrides Apply's true and never
		// throws.
		Completion?.TrySetResult(true);
		await Close();
	}

	private bool HasDefaultChanged(Row row)
	{
		// A category without a stored default yields null here. It then compares equal to a row
		// without an instance.
		var current = Bundle!.CategoryDefaults.FirstOrDefault(stored => stored.CategoryId == row.Category.Identifier)?.InstanceId;
		return current != row.Instance?.Identifier;
	}

	private async Task Cancel()
	{
		Completion?.TrySetResult(false);
		await Close();
	}

	/// <summary>Schließen ohne Anwenden oder Abbrechen – ohne diesen Hook würde ein wartender
	/// Aufrufer nie ein Ergebnis erhalten.</summary>
	public void Dispose() => Completion?.TrySetResult(false);

	private enum RowState { Unchanged, Set, Clear }

	private sealed class Row
	{
		public required CategoryDefinition Category { get; init; }
		public RowState State { get; set; }
		public CategoryInstance? Instance { get; set; }
	}
}
