/*
 * Handles the Image Lab page's layer panel, recipe management, applying a recipe to a bundle, and
 * side-by-side comparison of samples. Display changes such as visibility, opacity, blend, order,
 * renames and the result layer are stored in `_layers`. `ApplyLayerPreferences` then rewrites each
 * stage's stack from those settings and rebuilds the preview URLs. Recipes are converted to and
 * from `_steps` plus `_layers` by `ImageLabRecipeCodec`, and loading one reruns the pipeline.
 * Comparison runs a snapshot of the current steps over each collected sample and merges stage
 * metrics per sample. A shared cancellation source lets a new run, or clearing the samples, stop
 * the previous run.
 */
using System.Collections.Concurrent;
using System.Globalization;
using CorUI.Services;
using CorUI.Services.Alert;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Steps;
using Zalralix.ImageLab;

namespace Zalralix.Pages;

partial class ImageLab
{
    /// <summary>
    /// Writes the selected stage's `PreviewPng` to a chosen file, named from the source label (or
    /// "image") and the step name. Nothing happens if no stage is selected or the picker returns no
    /// path.
    /// </summary>
    async Task ExportStageImage()
	{
		if (SelectedStage is not { } stage) return;
		string? path = await FilePicker.SaveFileAsync(new FileSaveOptions
		{
			Title = L["Export image..."],
			DefaultFileName = (_image?.SourceLabel ?? "image") + "-" + stage.StepName + ".png",
			Filter = "PNG|*.png"
		});
		if (!string.IsNullOrEmpty(path)) await File.WriteAllBytesAsync(path, stage.PreviewPng);
	}

	string BackgroundLabel(ViewerBackground background) => background switch
	{
		ViewerBackground.Black => L["Black background"],
		ViewerBackground.White => L["White background"],
		_ => L["Transparency checkerboard"]
	};

	/// <summary>A metric's value with its own decimals (two by default), for the result tables.</summary>
	static string Formatted(ImageLabMetric metric) =>
		metric.Value.ToString("F" + Math.Clamp(metric.Decimals ?? 2, 0, 10), CultureInfo.CurrentCulture);

	static string LayerIcon(LayerKind kind) => kind switch
	{
		LayerKind.Mask => "circle-half",
		LayerKind.Raw => "mountain",
		LayerKind.Labels => "scan-search",
		LayerKind.Vector => "spline",
		_ => "image"
	};

	static string LayerStyle(ImageLayer layer)
	{
		// Invariant culture keeps a dot as the decimal separator in the CSS value; "0.##" turns
		// 0.333 into "0.33" and 1 into "1".
		string opacity = layer.Display.Opacity.ToString("0.##", CultureInfo.InvariantCulture);
		string blend = layer.Display.Blend switch
		{
			LayerBlendMode.Multiply => "multiply",
			LayerBlendMode.Screen => "screen",
			LayerBlendMode.Overlay => "overlay",
			_ => "normal"
		};
		return $"opacity: {opacity}; mix-blend-mode: {blend}";
	}

	/// <summary>
	/// Falls back to an empty string when no preview URL has been built for the layer name.
	/// </summary>
	string LayerUrl(ImageLayer layer) => _layerUrls.GetValueOrDefault(layer.Name, "");

	LayerStack? SelectedLayerStack => SelectedStage?.Stack;

	void ToggleLayer(string name) => UpdateDisplay(name, display => display with { Visible = !display.Visible });

	void SetLayerOpacity(string name, Microsoft.AspNetCore.Components.ChangeEventArgs args)
	{
		// The slider value is parsed with invariant culture and clamped to 0..1, so "1.4" becomes
		// 1. Input that does not parse changes nothing.
		if (double.TryParse(args.Value?.ToString(), System.Globalization.NumberStyles.Float,
			CultureInfo.InvariantCulture, out double opacity))
			UpdateDisplay(name, display => display with { Opacity = Math.Clamp(opacity, 0, 1) });
	}

	void SetLayerBlend(string name, LayerBlendMode blend) => UpdateDisplay(name, display => display with { Blend = blend });

	void UpdateDisplay(string name, Func<LayerDisplay, LayerDisplay> change)
	{
		// The change starts from the layer's current display in the selected stack, or from the
		// default when the layer is not there. The result is stored in `_layers` under the layer
		// name, so it applies to every stage holding that name.
		LayerDisplay current = SelectedLayerStack?.Find(name)?.Display ?? LayerDisplay.Default;
		_layers.Display[name] = LayerSetting.From(change(current));
		ApplyLayerPreferences();
	}

	void SetActiveLayer(string name)
	{
		if (SelectedLayerStack == null)
			return;
		// The image's active layer changes only if it has a layer with that name; otherwise it
		// keeps its current one. The active layer is set directly on the stacks rather than
		// through `_layers`, so `ApplyLayerPreferences` is not involved.
		_image = _image?.WithActive(_image.Find(name) != null ? name : _image.ActiveLayerName);
		for (int i = 0; i < _stages.Count; i++)
			if (_stages[i].Stack is { } stack && stack.Find(name) != null)
				_stages[i] = _stages[i] with { Stack = stack.WithActive(name) };
		StateHasChanged();
	}

	void ToggleResultLayer(string name)
	{
		// Choosing the current result layer again clears the selection.
		_layers.Result = _layers.Result == name ? null : name;
		ApplyLayerPreferences();
	}

	void MoveLayer(string name, int direction)
	{
		if (SelectedLayerStack is not { } stack)
			return;
		// A layer at index 2 with direction -1 is passed to `Reorder` with target 1.
		// `CaptureOrder` records the resulting order so `ApplyLayerPreferences` can replay it on
		// every stage.
		int index = stack.Layers.ToList().FindIndex(layer => layer.Name == name);
		if (index < 0)
			return;
		_layers.CaptureOrder(stack.Reorder(name, index + direction));
		ApplyLayerPreferences();
	}

	async Task MergeLayers(FlattenScope scope)
	{
		// When a stack is selected, the flattened layer gets a name derived from "Flattened" that
		// the stack reports as unique. The new step's stage is selected before the pipeline
		// reruns.
		var step = new FlattenStep { Scope = scope };
		if (SelectedLayerStack is { } stack)
			step.ResultName = stack.UniqueName("Flattened");
		_steps.Add(step);
		_selectedStageId = step.InstanceId;
		await RunPipeline();
	}

	async Task RenameLayer(string name)
	{
		string? value = await AlertService.ShowInput(L["Rename layer"], L["Enter a name for the layer"],
			new AlertInputOptions { DefaultValue = name });
		// A cancelled, blank or unchanged name is ignored. The rename is keyed by the old name and
		// stored trimmed, and a matching result-layer selection follows it.
		if (string.IsNullOrWhiteSpace(value) || value == name)
			return;
		_layers.Renames[name] = value.Trim();
		if (_layers.Result == name)
			_layers.Result = value.Trim();
		ApplyLayerPreferences();
	}

	void ApplyLayerPreferences()
	{
		// Every stage is updated, not only the selected one, so the same settings show when
		// another stage is selected.
		for (int i = 0; i < _stages.Count; i++)
			if (_stages[i].Stack is { } stack)
				_stages[i] = _stages[i] with { Stack = _layers.Apply(stack) };
		RefreshLayerPreviews();
		StateHasChanged();
	}

	void RefreshLayerPreviews() => _layerUrls = _layerPreviews.Refresh(SelectedLayerStack);

	async Task AddColorClass(ParticleCountStep particles)
	{
		// Adds a class with a localized default name and reruns the pipeline so the particle step
		// uses it.
		particles.ColorClasses.Add(new ParticleColorClass { Name = L["New class"] });
		await RunPipeline();
	}

	/// <summary>
	/// Produces an SVG-style point list, e.g. (1,2),(3,4) becomes "1,2 3,4".
	/// </summary>
	static string PolygonPoints(IReadOnlyList<Jalsavo.SolneLia.Entities.PointInt> polygon)
		=> string.Join(" ", polygon.Select(point => $"{point.X},{point.Y}"));

	ImageLabStageResult? StageOf(ImageLabStep step)
		=> _stages.FirstOrDefault(stage => stage.StepInstanceId == step.InstanceId);

	async Task LoadRecipe(ImageRecipe recipe, bool isBuiltIn)
	{
		// Unknown step types and warnings are reported, but loading still continues with whatever
		// steps and layer settings were decoded.
		RecipeLoadResult loaded = ImageLabRecipeCodec.Load(recipe, Registry);
		if (loaded.UnknownTypeIds.Count > 0)
			await AlertService.ShowError(L["Image Lab"],
				L["The recipe contains unknown steps: {0}", string.Join(", ", loaded.UnknownTypeIds)]);
		if (loaded.Warnings.Count > 0)
			await AlertService.ShowError(L["Image Lab"], string.Join("\n", loaded.Warnings));
		_steps.Clear();
		_steps.AddRange(loaded.Steps);
		_layers = loaded.Layers;
		// Built-in recipes are not kept as the loaded recipe, so update, delete and export cannot
		// target them.
		_loadedRecipe = isBuiltIn ? null : recipe;
		_selectedStageId = null;
		await RunPipeline();
	}

	async Task SaveRecipeAs()
	{
		string? name = await AlertService.ShowInput(L["Save recipe"], L["Enter a name for the recipe"],
			new AlertInputOptions { DefaultValue = _loadedRecipe?.Name ?? "" });
		if (string.IsNullOrWhiteSpace(name))
			return;
		bool embed = await AskToEmbedProjectSources();
		// A null identifier stores this as a new recipe; the recipe list is then reloaded.
		_loadedRecipe = await RecipeService.SaveRecipe(ImageLabRecipeCodec.ToRecipe(name.Trim(), _steps, null, StepProjects, embed, _layers));
		_recipes = await RecipeService.GetRecipes();
	}

	async Task UpdateLoadedRecipe()
	{
		if (_loadedRecipe?.Identifier == null)
			return;
		bool embed = await AskToEmbedProjectSources();
		_loadedRecipe = await RecipeService.SaveRecipe(ImageLabRecipeCodec.ToRecipe(_loadedRecipe.Name, _steps, _loadedRecipe.Identifier, StepProjects, embed, _layers));
		_recipes = await RecipeService.GetRecipes();
	}

	async Task<bool> AskToEmbedProjectSources()
	{
		// Only asks when some step has a project registration; otherwise sources are not embedded.
		if (!_steps.Any(step => step.Registration != null))
			return false;
		return await AlertService.ShowConfirm(L["Project steps"],
			L["This recipe uses steps from a project directory. Embed their source code so the recipe also runs where the project is not installed?"],
			new AlertConfirmOptions { ConfirmButton = L["Embed"], CancelButton = L["Reference only"] });
	}

	async Task DeleteLoadedRecipe()
	{
		if (_loadedRecipe?.Identifier == null)
			return;
		bool confirmed = await AlertService.ShowConfirm(L["Delete recipe?"],
			L["\"{0}\" will be deleted.", _loadedRecipe.Name],
			new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Error });
		if (!confirmed)
			return;
		await RecipeService.DeleteRecipe(_loadedRecipe.Identifier);
		_loadedRecipe = null;
		_recipes = await RecipeService.GetRecipes();
	}

	async Task ExportLoadedRecipe()
	{
		if (_loadedRecipe == null)
			return;
		string? path = await FilePicker.SaveFileAsync(new FileSaveOptions
		{
			Title = L["Export as JSON..."],
			DefaultFileName = _loadedRecipe.Name + ".imagerecipe.json",
			Filter = "Image recipe|*.json"
		});
		if (string.IsNullOrEmpty(path))
			return;
		// The embed question comes after a path is chosen, so cancelling the picker skips it.
		bool embed = await AskToEmbedProjectSources();
		await File.WriteAllTextAsync(path, ImageLabRecipeCodec.ExportJson(
			ImageLabRecipeCodec.ToRecipe(_loadedRecipe.Name, _steps, _loadedRecipe.Identifier, StepProjects,
				embed, _layers)));
	}

	async Task ImportRecipe()
	{
		var files = await FilePicker.PickFilesAsync(new FilePickerOptions
		{
			Title = L["Import from JSON..."],
			Filter = "Image recipe|*.json|All files|*.*"
		});
		if (files.Count == 0)
			return;
		try
		{
			// Only the first picked file is read. Any failure while reading, saving or loading is
			// shown as an error alert.
			string json = await File.ReadAllTextAsync(files[0]);
			ImageRecipe? imported = ImageLabRecipeCodec.ImportJson(json);
			if (imported == null)
			{
				await AlertService.ShowError(L["Image Lab"], L["The file does not contain a valid recipe."]);
				return;
			}
			// The import is saved before loading, so the loaded recipe has a stored identity.
			ImageRecipe saved = await RecipeService.SaveRecipe(imported);
			_recipes = await RecipeService.GetRecipes();
			await LoadRecipe(saved, false);
		}
		catch (Exception ex)
		{
			await AlertService.ShowError(L["Image Lab"], ex.Message);
		}
	}

	async Task ApplyToTable()
	{
		if (_bundle?.Identifier == null || _selectedSourceId == null || _steps.Count == 0)
			return;
		var source = _sources.FirstOrDefault(candidate => candidate.Id == _selectedSourceId);
		if (source == null)
			return;
		// Applying needs a stored recipe. An unsaved one is saved under a new name without project
		// references, embedding or layer settings. An existing one is re-saved with the current
		// steps first.
		if (_loadedRecipe?.Identifier == null)
		{
			string? name = await AlertService.ShowInput(L["Save recipe"], L["Enter a name for the recipe"],
				new AlertInputOptions { DefaultValue = _loadedRecipe?.Name ?? "" });
			if (string.IsNullOrWhiteSpace(name))
				return;
			_loadedRecipe = await RecipeService.SaveRecipe(ImageLabRecipeCodec.ToRecipe(name.Trim(), _steps, null, null, false, null));
			_recipes = await RecipeService.GetRecipes();
		}
		else
		{
			bool embed = await AskToEmbedProjectSources();
			_loadedRecipe = await RecipeService.SaveRecipe(ImageLabRecipeCodec.ToRecipe(
				_loadedRecipe.Name, _steps, _loadedRecipe.Identifier, StepProjects, embed, _layers));
		}
		_applying = true;
		_applyProgress = (0, 0);
		try
		{
			// Progress callbacks go through `InvokeAsync`, so the counters are updated and
			// rendered on the component's context. The `finally` block clears `_applying` whether
			// or not the call succeeds.
			await AnalysisService.ApplyToBundle(_loadedRecipe, _bundle.Identifier, source,
				(current, total) => InvokeAsync(() =>
				{
					_applyProgress = (current, total);
					StateHasChanged();
				}));
			_activations = await AnalysisService.GetActivations(_bundle.Identifier);
			await AlertService.ShowMessage(L["Image Lab"],
				L["\"{0}\" was applied — the results appear as metrics in the table (reload the table to see the new columns).", _loadedRecipe.Name]);
		}
		catch (Exception ex)
		{
			await AlertService.ShowError(L["Image Lab"], ex.Message);
		}
		finally
		{
			_applying = false;
		}
	}

	async Task RemoveActivation(ImageRecipeActivation activation)
	{
		if (activation.Identifier == null || _bundle?.Identifier == null)
			return;
		await AnalysisService.RemoveActivation(activation.Identifier);
		_activations = await AnalysisService.GetActivations(_bundle.Identifier);
	}

	List<ImageLabMetric> CompareColumns()
	{
		// Builds the union of metric ids over all samples in first-seen order; the first metric
		// seen for an id supplies the column's label and decimals.
		var columns = new List<ImageLabMetric>();
		foreach (ImageLabCompareSample sample in _compareSamples)
			foreach (ImageLabMetric metric in sample.Metrics.Values)
				if (columns.All(column => column.Id != metric.Id))
					columns.Add(metric);
		return columns;
	}

	List<ImageLabCompareSample> RankedSamples()
	{
		if (_rankMetricId == null)
			return _compareSamples;
		// Samples without the ranking metric, or with NaN, sort as negative infinity and end up
		// last.
		return _compareSamples.OrderByDescending(sample =>
			sample.Metrics.TryGetValue(_rankMetricId, out ImageLabMetric metric) && !double.IsNaN(metric.Value)
				? metric.Value : double.NegativeInfinity).ToList();
	}

	double RankBarFraction(ImageLabCompareSample sample)
	{
		if (_rankMetricId == null
			|| !sample.Metrics.TryGetValue(_rankMetricId, out ImageLabMetric metric) || double.IsNaN(metric.Value))
			return 0;
		// Bars are scaled against the largest valid value: with values 5 and 10, the bars are 0.5
		// and 1. If the maximum is zero or below, every bar is 0, and negative values clamp to 0.
		double max = _compareSamples.Select(candidate => candidate.Metrics.TryGetValue(_rankMetricId, out var value)
			? value.Value : double.NaN).Where(value => !double.IsNaN(value)).DefaultIfEmpty(0).Max();
		return max > 0 ? Math.Clamp(metric.Value / max, 0, 1) : 0;
	}

	string ColumnLabel(string columnId) => CompareColumns()
		.FirstOrDefault(column => column.Id == columnId)?.Label is { } label ? L[label] : columnId ?? "";

	async Task AddCompareBundle()
	{
		if (_bundle == null || _selectedSourceId == null)
			return;
		var source = _sources.FirstOrDefault(candidate => candidate.Id == _selectedSourceId);
		if (source == null)
			return;
		// Only a loader is stored per measurement. The image is loaded when the comparison runs,
		// and `captured` gives each closure its own measurement.
		await foreach (var measurement in MeasurementService.GetSortedMeasurements(_bundle, null, true, default, 0, 500, null))
		{
			var captured = measurement;
			_compareSamples.Add(new ImageLabCompareSample
			{
				Label = captured.Name ?? captured.Identifier ?? $"#{captured.Index}",
				LoadImage = async token => await _loader.LoadFromMeasurement(captured, source, token)
			});
		}
	}

	async Task RunCompare()
	{
		if (_compareSamples.Count == 0 || _steps.Count == 0)
			return;
		// Cancels any run still in progress before this one starts with a fresh token.
		_compareCancellation?.Cancel();
		_compareCancellation = new CancellationTokenSource();
		CancellationToken token = _compareCancellation.Token;
		_comparing = true;
		_compareProgress = 0;
		try
		{
			// The steps and samples are copied, so edits made while awaiting do not change what
			// this run enumerates.
			List<ImageLabStep> steps = _steps.ToList();
			foreach (ImageLabCompareSample sample in _compareSamples.ToList())
			{
				token.ThrowIfCancellationRequested();
				sample.ResetResults();
				try
				{
					LayerStack? stack = await sample.LoadImage(token);
					if (stack == null)
					{
						sample.Error = L["The selected source could not be loaded."];
						continue;
					}
					ImageLabRunResult result = await Runner.Run(stack, steps, token);
					foreach (ImageLabStageResult stage in result.Stages)
					{
						// A later stage's error replaces an earlier one, and a metric id reported
						// by several stages keeps the last stage's value.
						if (stage.Error != null)
							sample.Error = stage.Error;
						foreach (ImageLabMetric metric in stage.Metrics)
							sample.Metrics[metric.Id] = metric;
						sample.Warnings.AddRange(stage.Warnings);
					}
					sample.HasRun = true;
				}
				catch (OperationCanceledException)
				{
					// Rethrowing lets cancellation stop the whole run instead of being recorded as
					// this sample's error.
					throw;
				}
				catch (Exception ex)
				{
					sample.Error = ex.Message;
				}
				finally
				{
					_compareProgress++;
					StateHasChanged();
					// Keep the page — and the cancel button — responsive between images.
					await Task.Yield();
				}
			}
			// After the first completed run, ranking defaults to the first column if no metric was
			// chosen.
			_rankMetricId ??= CompareColumns().FirstOrDefault()?.Id;
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			// Only the newest run clears `_comparing`. A run that was superseded and finishes late
			// leaves the flag to the run that replaced it.
			if (token == _compareCancellation.Token)
				_comparing = false;
			StateHasChanged();
		}
	}

	void ClearCompare()
	{
		// Cancels a running comparison before removing its samples.
		_compareCancellation?.Cancel();
		_compareSamples.Clear();
	}

	void RemoveCompareSample(ImageLabCompareSample sample) => _compareSamples.Remove(sample);

	async Task ExportCompareCsv()
	{
		List<ImageLabMetric> columns = CompareColumns();
		if (columns.Count == 0)
			return;
		string? path = await FilePicker.SaveFileAsync(new FileSaveOptions
		{
			Title = L["Export CSV"],
			DefaultFileName = "image-lab-comparison.csv",
			Filter = "CSV|*.csv"
		});
		if (string.IsNullOrEmpty(path))
			return;
		// The CSV uses semicolons, with a header of "Sample" followed by the column labels. Rows
		// follow the ranked order, numbers use invariant culture, and missing or NaN values are
		// left empty.
		var lines = new List<string>
		{
			string.Join(";", new[] { L["Sample"].ToString() }.Concat(columns.Select(column => CsvQuote(column.Label))))
		};
		lines.AddRange(RankedSamples().Select(sample => string.Join(";", new[] { CsvQuote(sample.Label) }.Concat(columns.Select(column =>
			sample.Metrics.TryGetValue(column.Id, out var metric) && !double.IsNaN(metric.Value)
				? metric.Value.ToString(CultureInfo.InvariantCulture) : "")))));
		await File.WriteAllLinesAsync(path, lines);
	}
}
