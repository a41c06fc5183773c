/*
 * Shows every prediction model as a Blazor window and lets the user activate, rename, export,
 * re-source, preprocess and delete each one for the open photo stack. Load joins three sources:
 * the stack's stored activation entries, the full model list, and AI Lab training records and
 * Image Lab recipes for the detail panel. On first render the window subscribes to the prediction
 * service's model-change event so that Load runs again, and Dispose removes that same handler.
 * Edits change the loaded model objects in place and then write them through the prediction
 * service. The render tree is built by hand, and each helper opens its own region so that its
 * sequence numbers start again at zero.
 */
using CorUI;
using CorUI.Controls;
using CorUI.Services;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.DataVault.Entities.Business.Training;

namespace Zalralix.Pages
{
	/// <summary>
	/// Manages the AI prediction models of the current photo stack: lists them,
	/// lets the user rename, export, switch the image source and preprocessing,
	/// delete them and toggle which models are activated.
	/// New models are trained in the AI Lab and imported here from a model file.
	/// </summary>
	[Route("/model-manager")]
	public class ModelManager : ZalralixWindow, IDisposable
	{
		/// <summary>
		/// Select option value of the source recipe slot when a model carries a
		/// frozen copy of the recipe.
		/// </summary>
		private const string FrozenRecipeValue = "::frozen::";

		/// <summary>
		/// Scope attribute of the component's isolated stylesheet.
		/// </summary>
		private const string CssScope = "b-ctuhwo6ent";

		#region Injected Services
		[Inject] IStringLocalizer<Global> L { get; set; } = default!;
		[Inject] IDataTableService DataTableService { get; set; } = default!;
		[Inject] IPredictionService PredictionService { get; set; } = default!;
		[Inject] ITrainingService TrainingService { get; set; } = default!;
		[Inject] IImageRecipeService RecipeService { get; set; } = default!;
		[Inject] IFilePickerService FilePickerService { get; set; } = default!;
		[Inject] IAlertService AlertService { get; set; } = default!;
		[Inject] IJSRuntime Js { get; set; } = default!;
		#endregion

		#region Init
		public override int Width { get; set; } = 780;
		public override int Height { get; set; } = 700;
		#endregion

		#region State
		/// <summary>
		/// Rebuilt as a whole on each Load, so flags set locally by ToggleActive are replaced by
		/// the stored state.
		/// </summary>
		List<BundleModelItem> _models = [];
		List<ImageRecipe> _recipes = [];
		/// <summary>
		/// Keyed by model identifier; when several records share a model, only the first one
		/// returned by the training service is kept.
		/// </summary>
		Dictionary<string, TrainingRecord> _recordsByModelId = [];

		/// <summary>
		/// Holds one identifier at most, so only one model's settings panel is open at a time.
		/// </summary>
		string? _expandedId;
		/// <summary>
		/// Null while no name is being edited; set, the matching row renders a text input in place
		/// of the name.
		/// </summary>
		string? _editingNameId;
		/// <summary>
		/// Captured from the rename input whenever it is rendered and never cleared, so
		/// OnAfterRenderAsync also checks _editingNameId before focusing.
		/// </summary>
		ElementReference? _renameInput;
		/// <summary>
		/// While true, the import button is disabled and shows a spinning loader icon instead of
		/// the plus.
		/// </summary>
		bool _isImporting;

		/// <summary>
		/// Handler of the prediction model event, kept so it can be unsubscribed
		/// when the window is disposed.
		/// </summary>
		Action? _onModelsChanged;

		/// <summary>
		/// Null when no photo stack is open; activation then cannot be read or toggled, so every
		/// model shows as inactive.
		/// </summary>
		string? BundleId => DataTableService.Bundle?.Identifier;
		#endregion

		#region Life Cycle
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (firstRender)
			{
				// InvokeAsync runs Load on the renderer's context even if the event is raised from
				// another thread; the delegate is stored because Dispose must remove this exact
				// instance.
				_onModelsChanged = () => InvokeAsync(Load);
				PredictionService.OnPredictionModelsChanged += _onModelsChanged;
				await Load();
			}

			// Runs after every render while a rename is open, so the input is focused and its text
			// selected again on each re-render during editing.
			if (_editingNameId != null && _renameInput != null)
			{
				await Js.InvokeVoidAsync("zalralixDom.focusAndSelect", _renameInput.Value);
			}
		}

		async Task Load()
		{
			var bundleId = BundleId;
			// Stays empty without a photo stack, so no model is marked active.
			var activeIds = new HashSet<string>();
			if (bundleId != null)
			{
				var stored = await PredictionService.GetStoredModelsForBundle(bundleId);
				// Entries stored with IsActive false are left out here, so they count the same as
				// models with no entry.
				activeIds = [.. stored.Where(candidate => candidate.IsActive).Select(candidate => candidate.PredictionModelId)];
			}

			var models = await PredictionService.GetAllModels();
			_models = models
				.OrderBy(model => model.Name, StringComparer.OrdinalIgnoreCase)
				.Select(model => new BundleModelItem
				{
					Model = model,
					IsActive = model.Identifier != null && activeIds.Contains(model.Identifier),
				})
				.ToList();

			var records = await TrainingService.GetRecords();
			// Example: records returned as A(v1), B(v1), A(v2) give A mapped to its v1 record and
			// B to its own.
			_recordsByModelId = records.GroupBy(record => record.ModelId).ToDictionary(group => group.Key, group => group.First());

			_recipes = await RecipeService.GetRecipes();

			// Needed because Load also runs from the change event and after render, where no
			// re-render follows on its own.
			StateHasChanged();
		}

		/// <summary>
		/// The AI Lab training record of a model, or <c>null</c> for imported
		/// models.
		/// </summary>
		TrainingRecord? RecordOf(BundleModelItem item)
		{
			// A model without an identifier, or without any record, is treated as imported.
			return item.Identifier != null ? _recordsByModelId.GetValueOrDefault(item.Identifier) : null;
		}

		async Task ExportModel(BundleModelItem item)
		{
			if (item.Identifier == null)
				return;

			// The suggested file name is the model name plus ".zip"; the filter pairs a
			// description with a pattern, split by a bar.
			var targetPath = await FilePickerService.SaveFileAsync(new FileSaveOptions
			{
				Title = L["Save model as"],
				DefaultFileName = item.Model.Name + ".zip",
				Filter = "AI model (*.zip)|*.zip",
			});

			// A null or empty path means the user cancelled the dialog.
			if (String.IsNullOrEmpty(targetPath))
				return;

			try
			{
				// A failed export shows an error alert with the exception message rather than
				// letting it propagate.
				await PredictionService.ExportModel(item.Identifier, targetPath);
				await AlertService.ShowMessage(L["Model exported"], targetPath, AlertStyle.Success);
			}
			catch (Exception exception)
			{
				await AlertService.ShowError(L["Export failed"], exception.Message);
			}
		}

		/// <summary>
		/// Opens the Model Explorer without closing the Model Manager.
		/// </summary>
		async Task OpenModelExplorer()
		{
			await CorWindow.Open<ModelExplorer>();
		}

		/// <summary>
		/// Localized label of an image source of a model.
		/// </summary>
		string ImageSourceLabel(string sourceId)
		{
			return AiImageSources.Label(sourceId, label => L[label]);
		}

		/// <summary>
		/// Opens the AI Lab (model training) without closing the manager.
		/// </summary>
		async Task OpenAiLab()
		{
			await CorWindow.Open<AiLab>();
		}

		async Task ImportModel()
		{
			var files = await FilePickerService.PickFilesAsync(new FilePickerOptions { AllowMultiple = false });
			var filePath = files?.FirstOrDefault();
			if (String.IsNullOrEmpty(filePath))
				return;

			// The check is case-insensitive, so ".ZIP" passes; only the extension is tested here,
			// and the contents are read later.
			if (!filePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
			{
				await AlertService.ShowError(L["Not a valid file"], L["Only AI Lab model files (.zip) are supported"]);
				return;
			}

			_isImporting = true;
			// The flag is rendered before the first await so the spinner appears while the file is
			// read.
			StateHasChanged();
			try
			{
				// Reading the package runs on the thread pool; null metadata sends each value to
				// its fallback below.
				var metadata = await Task.Run(() => PredictionModelPackage.TryRead(filePath));
				// Example: no metadata name and the path ".../Leaf Model.zip" give the name "Leaf
				// Model".
				var name = String.IsNullOrWhiteSpace(metadata?.Name) ? Path.GetFileNameWithoutExtension(filePath) : metadata!.Name!;
				// A model whose package names no image source is imported with this fixed fallback
				// source.
				var imageSourceId = String.IsNullOrEmpty(metadata?.ImageSourceId) ? "Img0001" : metadata!.ImageSourceId!;

				var model = await PredictionService.ImportModel(filePath, name, imageSourceId, metadata?.SourceRecipes);
				// Expands the new model's row; the row only appears once _models has been loaded
				// again.
				_expandedId = model.Identifier;
			}
			catch (Exception exception)
			{
				await AlertService.ShowError(L["Import failed"], exception.Message);
			}
			finally
			{
				// Runs after success or failure, so the import button never stays disabled.
				_isImporting = false;
				StateHasChanged();
			}
		}

		/// <summary>
		/// Toggles whether a model is currently active on the active photo stack
		/// and persists the selection.
		/// </summary>
		async Task ToggleActive(BundleModelItem item, bool isActive)
		{
			if (BundleId == null || item.Identifier == null)
				return;

			// Updated in place first so the next render shows the new toggle state without a
			// reload.
			item.IsActive = isActive;
			// The stored list is read again and changed rather than rebuilt, so entries for the
			// other models are kept.
			var stored = await PredictionService.GetStoredModelsForBundle(BundleId);
			var entry = stored.FirstOrDefault(candidate => candidate.PredictionModelId == item.Identifier);
			if (entry == null)
			{
				// A model that has no stored entry yet gets one; switching it off later keeps the
				// entry with IsActive false instead of removing it.
				stored.Add(new StoredPredictionModel { PredictionModelId = item.Identifier, IsActive = isActive });
			}
			else
			{
				entry.IsActive = isActive;
			}

			await PredictionService.UpdateStoredModelsForBundle(BundleId, stored);
		}

		async Task UpdateName(BundleModelItem item, string? name)
		{
			if (!String.IsNullOrWhiteSpace(name))
			{
				// Blank or whitespace-only input discards the edit; otherwise it is trimmed, e.g.
				// "  Leaf  " is saved as "Leaf".
				item.Model.Name = name.Trim();
				await PredictionService.UpdateModel(item.Model);
			}

			// Editing ends whether or not the name changed; the input's blur handler also clears
			// this.
			_editingNameId = null;
		}

		async Task UpdateImageSource(BundleModelItem item, string sourceId)
		{
			// Only the image source menu calls this, and that menu is rendered only for sources
			// that are not composite.
			item.Model.ImageSourceId = sourceId;
			await PredictionService.UpdateModel(item.Model);
		}

		/// <summary>
		/// The frozen recipe copy the model carries for a source slot, or
		/// <c>null</c> when it carries none.
		/// </summary>
		PredictionModelSourceRecipe? FrozenRecipeOf(BundleModelItem item, string? partId)
		{
			return item.Model.RecipeFor(partId);
		}

		string RecipeValue(BundleModelItem item, string partId)
		{
			// The menu shows the frozen entry when the model carries a recipe for the slot, and
			// otherwise the empty "No preprocessing" entry.
			return FrozenRecipeOf(item, partId) != null ? FrozenRecipeValue : "";
		}

		List<string> RecipeOptions(BundleModelItem item, string partId)
		{
			// Order is the frozen entry if there is one, then "", then each library recipe; a
			// frozen copy plus two library recipes gives four options.
			var options = new List<string>();
			if (FrozenRecipeOf(item, partId) != null)
			{
				options.Add(FrozenRecipeValue);
			}

			options.Add("");
			options.AddRange(_recipes.Select(recipe => recipe.Identifier));
			return options;
		}

		string RecipeOptionLabel(BundleModelItem item, string partId, string value)
		{
			// The frozen entry is labeled with the carried recipe's own name, not with a library
			// lookup.
			if (value == FrozenRecipeValue)
				return L["{0} (frozen at training)", FrozenRecipeOf(item, partId)?.RecipeName ?? ""];

			if (String.IsNullOrEmpty(value))
				return L["No preprocessing"];

			// Falls back to the raw identifier when no loaded recipe has that identifier.
			return _recipes.FirstOrDefault(recipe => recipe.Identifier == value)?.Name ?? value;
		}

		async Task UpdateSourceRecipe(BundleModelItem item, string partId, string value)
		{
			// Choosing the frozen entry again keeps the current copy, so nothing is written.
			if (item.Identifier == null || value == FrozenRecipeValue)
				return;

			// Drops this slot's current entry and keeps the entries of the other slots.
			var recipes = item.Model.SourceRecipes.Where(recipe => recipe.SourceId != partId).ToList();
			if (!String.IsNullOrEmpty(value))
			{
				var recipe = _recipes.FirstOrDefault(candidate => candidate.Identifier == value);
				// A recipe that is no longer in the loaded list aborts the change and leaves the
				// model untouched.
				if (recipe == null)
					return;

				// Takes the recipe's name and steps as they are now; later edits to the library
				// recipe are not followed here.
				recipes.Add(new PredictionModelSourceRecipe
				{
					SourceId = partId,
					RecipeName = recipe.Name,
					Steps = recipe.Steps,
				});
			}

			// An empty value leaves the slot with no entry, meaning no preprocessing; the local
			// model is set first so the summary line matches.
			item.Model.SourceRecipes = recipes;
			await PredictionService.ReplaceSourceRecipes(item.Identifier, recipes);
		}

		async Task DeleteModel(BundleModelItem item)
		{
			if (item.Identifier == null)
				return;

			// Deletion goes ahead only after the user confirms in a warning dialog naming the
			// model.
			var confirmed = await AlertService.ShowConfirm(L["Delete model?"], L["\"{0}\" will be permanently deleted. This cannot be undone.", item.Model.Name], new AlertConfirmOptions
			{
				ConfirmButton = L["Delete"],
				CancelButton = L["Cancel"],
				Style = AlertStyle.Warning,
			});

			if (!confirmed)
				return;

			// The list is not reloaded here; it changes only when Load runs again, such as through
			// the model-change handler.
			await PredictionService.DeleteModel(item.Identifier);
		}

		void ToggleExpanded(string identifier)
		{
			// Clicking the open row closes it; clicking another row moves the panel to that row.
			_expandedId = _expandedId == identifier ? null : identifier;
		}

		void StartNameEdit(string identifier)
		{
			_editingNameId = identifier;
		}

		public void Dispose()
		{
			// The handler is null when the window is disposed before its first render, so there is
			// nothing to remove.
			if (_onModelsChanged != null)
			{
				PredictionService.OnPredictionModelsChanged -= _onModelsChanged;
			}
		}
		#endregion

		#region Rendering
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The page gets its toolbar and content as render fragments built by the methods
			// below.
			builder.OpenComponent<Page>(0);
			builder.AddComponentParameter(1, "Title", L["AI Models"].Value);
			builder.AddComponentParameter(2, "HasTransparentBackground", true);
			builder.AddComponentParameter(3, "ToolbarItems", (RenderFragment)BuildToolbar);
			builder.AddComponentParameter(4, "Content", (RenderFragment)BuildContent);
			builder.CloseComponent();
		}

		void BuildToolbar(RenderTreeBuilder builder)
		{
			builder.OpenComponent<ButtonGroup>(0);
			builder.AddComponentParameter(1, "ChildContent", (RenderFragment)BuildToolbarButtons);
			builder.CloseComponent();
		}

		void BuildToolbarButtons(RenderTreeBuilder builder)
		{
			// The AI Lab button appears only when training is supported; fixed sequence numbers
			// keep the other buttons stable either way.
			if (TrainingService.IsSupported)
			{
				AddButton(builder, 0, "nav icon", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAiLab), L["Train models (AI Lab)"].Value, "graduation-cap");
			}

			AddButton(builder, 1, "nav icon", EventCallback.Factory.Create<MouseEventArgs>(this, OpenModelExplorer), L["Model Explorer"].Value, "history");
			AddButton(builder, 2, "nav icon", EventCallback.Factory.Create<MouseEventArgs>(this, ImportModel), L["Import model file (.zip)"].Value, _isImporting ? "loader-circle" : "plus", disabled: _isImporting);
		}

		void BuildContent(RenderTreeBuilder builder)
		{
			// The empty state uses sequences 0 to 9 and the list uses 10 and up, so the two
			// branches never share numbers.
			if (!_models.Any())
			{
				builder.OpenElement(0, "div");
				builder.AddAttribute(1, "class", "empty-state");
				builder.AddAttribute(2, CssScope);
				AddIcon(builder, 3, "cpu");
				builder.OpenElement(4, "p");
				builder.AddAttribute(5, CssScope);
				builder.AddContent(6, L["No AI models yet"].Value);
				builder.CloseElement();
				builder.OpenElement(7, "span");
				builder.AddAttribute(8, CssScope);
				builder.AddContent(9, L["Train a model in the AI Lab or import a model file (.zip). Each active model adds prediction columns to the table."].Value);
				builder.CloseElement();
				builder.CloseElement();
				return;
			}

			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", "models");
			builder.AddAttribute(12, CssScope);
			foreach (var item in _models)
			{
				// Every row uses sequence 13; each row opens its own region and is keyed by
				// identifier, so rows are matched by key when the list changes.
				BuildModel(builder, 13, item);
			}
			builder.CloseElement();
		}

		void BuildModel(RenderTreeBuilder builder, int sequence, BundleModelItem item)
		{
			var isExpanded = _expandedId == item.Identifier;

			builder.OpenRegion(sequence);
			builder.OpenElement(0, "div");
			// Example: an active row that is not expanded gets the class "model active " with a
			// trailing blank.
			builder.AddAttribute(1, "class", "model " + (item.IsActive ? "active" : "") + " " + (isExpanded ? "expanded" : ""));
			builder.AddAttribute(2, CssScope);
			// Keys the row by model identifier so its element and state follow the model when
			// sorting or deletion shifts rows.
			builder.SetKey(item.Identifier);

			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "model-main");
			builder.AddAttribute(5, CssScope);

			builder.OpenComponent<Toggle>(6);
			builder.AddComponentParameter(7, "Checked", item.IsActive);
			builder.AddComponentParameter(8, "CheckedChanged", EventCallback.Factory.Create<bool>(this, isActive => ToggleActive(item, isActive)));
			builder.CloseComponent();

			builder.OpenElement(9, "div");
			builder.AddAttribute(10, "class", "model-name");
			// A click anywhere in the name area opens the editor for this row's identifier.
			builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartNameEdit(item.Identifier!)));
			builder.AddAttribute(12, CssScope);
			if (_editingNameId == item.Identifier)
			{
				builder.OpenElement(13, "input");
				builder.AddAttribute(14, "type", "text");
				builder.AddAttribute(15, "class", "name-edit");
				builder.AddAttribute(16, "value", item.Model.Name);
				// onchange fires when the user commits the text, which saves it; onblur below only
				// closes the editor.
				builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => UpdateName(item, args.Value?.ToString())));
				builder.AddAttribute(18, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingNameId = null; }));
				builder.AddAttribute(19, CssScope);
				builder.AddElementReferenceCapture(20, reference => _renameInput = reference);
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(21, "span");
				builder.AddAttribute(22, "class", "name");
				builder.AddAttribute(23, CssScope);
				builder.AddContent(24, item.Model.Name);
				builder.CloseElement();
				builder.OpenElement(25, "span");
				builder.AddAttribute(26, "class", "type-badge");
				builder.AddAttribute(27, CssScope);
				// The badge reads "Numeric" or "Text" depending on whether the model's labels are
				// numeric.
				builder.AddContent(28, item.Model.HasNumericLabels ? L["Numeric"].Value : L["Text"].Value);
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.OpenElement(29, "span");
			builder.AddAttribute(30, "class", "model-summary");
			builder.AddAttribute(31, CssScope);
			// Picks the singular or plural form from the label count, e.g. 1 gives "1 label" and 3
			// gives "3 labels".
			builder.AddContent(32, LocalizerPlural.Plural(L, item.Model.Labels.Count, "{0} label", "{0} labels"));
			builder.AddMarkupContent(33, " · ");
			builder.AddContent(34, ImageSourceLabel(item.Model.ImageSourceId));
			if (item.Model.SourceRecipes.Count > 0)
			{
				builder.AddMarkupContent(35, " · ");
				builder.OpenElement(36, "span");
				builder.AddAttribute(37, "title", L["Image Lab preprocessing"].Value);
				builder.AddAttribute(38, CssScope);
				AddIcon(builder, 39, "flask-conical", 12);
				builder.AddMarkupContent(40, " ");
				// Distinct drops repeats, so slots sharing one recipe show its name once.
				builder.AddContent(41, String.Join(", ", item.Model.SourceRecipes.Select(recipe => recipe.RecipeName).Distinct()));
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.OpenElement(42, "div");
			builder.AddAttribute(43, "class", "model-actions");
			builder.AddAttribute(44, CssScope);
			AddButton(builder, 45, "icon small", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportModel(item)), L["Save model as"].Value, "download", 20);
			AddButton(builder, 46, "icon small", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpanded(item.Identifier!)), isExpanded ? L["Collapse"].Value : L["Expand"].Value, isExpanded ? "chevron-up" : "chevron-down", 20);
			AddButton(builder, 47, "icon small danger", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteModel(item)), L["Delete"].Value, "trash-2", 20);
			builder.CloseElement();

			builder.CloseElement();

			if (isExpanded)
			{
				BuildModelSettings(builder, 48, item);
			}

			builder.CloseElement();
			builder.CloseRegion();
		}

		void BuildModelSettings(RenderTreeBuilder builder, int sequence, BundleModelItem item)
		{
			// A composite source cannot be changed here and is shown as fixed text instead of a
			// menu.
			var isComposite = CompositeImageSource.IsComposite(item.Model.ImageSourceId);

			builder.OpenRegion(sequence);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "model-settings");
			builder.AddAttribute(2, CssScope);

			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "settings-row");
			builder.AddAttribute(5, CssScope);
			builder.OpenElement(6, "label");
			builder.AddAttribute(7, CssScope);
			builder.AddContent(8, L["Image source"].Value);
			if (isComposite)
			{
				builder.OpenElement(9, "span");
				builder.AddAttribute(10, "class", "composite-source");
				builder.AddAttribute(11, "title", L["Combined image source, fixed at training time"].Value);
				builder.AddAttribute(12, CssScope);
				builder.AddContent(13, ImageSourceLabel(item.Model.ImageSourceId));
				builder.CloseElement();
			}
			else
			{
				AddOptionMenu(builder, 14, AiImageSources.OptionIds, item.Model.ImageSourceId, value => UpdateImageSource(item, value), ImageSourceLabel);
			}
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(15, "div");
			builder.AddAttribute(16, "class", "hint");
			builder.AddAttribute(17, CssScope);
			builder.AddContent(18, L["The selected image of each measurement is fed to the model. Results are computed once per image in the background."].Value);
			builder.CloseElement();

			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "subsection");
			builder.AddAttribute(21, CssScope);
			AddSubsectionTitle(builder, 22, L["Image Lab preprocessing"].Value);
			builder.OpenElement(23, "div");
			builder.AddAttribute(24, "class", "recipe-rows");
			builder.AddAttribute(25, CssScope);
			// Builds one recipe row for each part of the image source, keyed by part identifier;
			// composite rows also show the part's name.
			foreach (var partId in CompositeImageSource.Parts(item.Model.ImageSourceId))
			{
				builder.OpenElement(26, "div");
				builder.AddAttribute(27, "class", "recipe-row");
				builder.AddAttribute(28, CssScope);
				builder.SetKey(partId);
				if (isComposite)
				{
					builder.OpenElement(29, "span");
					builder.AddAttribute(30, "class", "recipe-source");
					builder.AddAttribute(31, CssScope);
					builder.AddContent(32, ImageSourceLabel(partId));
					builder.CloseElement();
				}
				AddOptionMenu(builder, 33, RecipeOptions(item, partId), RecipeValue(item, partId), value => UpdateSourceRecipe(item, partId, value), value => RecipeOptionLabel(item, partId, value));
				builder.CloseElement();
			}
			builder.CloseElement();
			AddSubsectionHint(builder, 34, L["The recipe transforms the image before it is fed to the model. Changing it discards the model's computed results."].Value);
			builder.CloseElement();

			builder.OpenElement(35, "div");
			builder.AddAttribute(36, "class", "subsection");
			builder.AddAttribute(37, CssScope);
			AddSubsectionTitle(builder, 38, L["Columns"].Value);
			AddSubsectionHint(builder, 39, item.Model.HasNumericLabels
				? L["Predicted 1-3, Confidence 1-3, Weighted Score, Weighted Average"].Value
				: L["Predicted 1-3, Confidence 1-3 (labels are not numeric, so no weighted scores)"].Value);
			builder.CloseElement();

			builder.OpenElement(40, "div");
			builder.AddAttribute(41, "class", "subsection");
			builder.AddAttribute(42, CssScope);
			AddSubsectionTitle(builder, 43, L["Labels"].Value);
			builder.OpenElement(44, "div");
			builder.AddAttribute(45, "class", "labels");
			builder.AddAttribute(46, CssScope);
			foreach (var label in item.Model.Labels)
			{
				builder.OpenElement(47, "span");
				builder.AddAttribute(48, "class", "label-chip");
				builder.AddAttribute(49, CssScope);
				builder.AddContent(50, label);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(51, "div");
			builder.AddAttribute(52, "class", "subsection");
			builder.AddAttribute(53, CssScope);
			var record = RecordOf(item);
			// Models with a training record show training date, version and accuracy; others show
			// import date and file name.
			var origin = record != null
				? L["Trained {0} (v{1}) · Accuracy {2} · details in the Model Explorer", record.TrainedAt.ToLocalTime().ToString("g"), record.Version, record.MicroAccuracy.ToString("P1")].Value
				: L["Imported {0} from {1}", item.Model.ImportedAt.ToLocalTime().ToString("g"), item.Model.FileName].Value;
			AddSubsectionHint(builder, 54, origin);
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseRegion();
		}

		void AddOptionMenu(RenderTreeBuilder builder, int sequence, IEnumerable<string> items, string value, Func<string, Task> onChange, Func<string, string> label)
		{
			// The same template labels both the list items and the selected value, so both read
			// alike.
			RenderFragment<string> template = context => contentBuilder => contentBuilder.AddContent(0, label(context));

			builder.OpenRegion(sequence);
			builder.OpenComponent<OptionMenu<string>>(0);
			builder.AddComponentParameter(1, "Items", items);
			builder.AddComponentParameter(2, "Value", value);
			builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, onChange));
			builder.AddComponentParameter(4, "ItemTemplate", template);
			builder.AddComponentParameter(5, "SelectedTemplate", template);
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Opening a region lets callers give one sequence number while the button's inner numbers
		/// restart at zero.
		/// </summary>
		static void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, EventCallback<MouseEventArgs> onClick, string title, string icon, int? iconSize = null, bool disabled = false)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "button");
			builder.AddAttribute(1, "class", cssClass);
			builder.AddAttribute(2, "onclick", onClick);
			builder.AddAttribute(3, "disabled", disabled);
			builder.AddAttribute(4, "title", title);
			builder.AddAttribute(5, CssScope);
			AddIcon(builder, 6, icon, iconSize);
			builder.CloseElement();
			builder.CloseRegion();
		}

		static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int? size = null)
		{
			builder.OpenRegion(sequence);
			builder.OpenComponent<LucideIcon>(0);
			builder.AddComponentParameter(1, "Name", name);
			// Size is passed only when given, so the icon component otherwise keeps its own
			// default.
			if (size != null)
			{
				builder.AddComponentParameter(2, "Size", size.Value);
			}
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Writes a subsection title span, wrapped in its own region like the other helpers.
		/// </summary>
		static void AddSubsectionTitle(RenderTreeBuilder builder, int sequence, string text)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "span");
			builder.AddAttribute(1, "class", "subsection-title");
			builder.AddAttribute(2, CssScope);
			builder.AddContent(3, text);
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// Writes a subsection hint span, wrapped in its own region like the title helper.
		/// </summary>
		static void AddSubsectionHint(RenderTreeBuilder builder, int sequence, string text)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "span");
			builder.AddAttribute(1, "class", "subsection-hint");
			builder.AddAttribute(2, CssScope);
			builder.AddContent(3, text);
			builder.CloseElement();
			builder.CloseRegion();
		}
		#endregion

		#region Child Classes
		/// <summary>
		/// A prediction model in the context of the current photo stack. The
		/// activation flag is part of the photo stack, not of the model itself.
		/// </summary>
		sealed class BundleModelItem
		{
			public required PredictionModel Model { get; init; }
			public string? Identifier => Model.Identifier;
			/// <summary>
			/// Set by Load from the stored entries and changed in place by ToggleActive.
			/// </summary>
			public bool IsActive { get; set; }
		}
		#endregion
	}
}
