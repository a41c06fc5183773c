/*
 * Handles the Image Lab page's side panels: step projects, reference sets, the pipeline step list
 * and the C# script editor. Project actions confirm or prompt through AlertService, then hand off
 * to StepProjects, the scaffolder or the recipe and image loaders, and show any exception as an
 * error alert. Reference-set editing works on the shared _editingSet, filling it from the selected
 * stage's metrics and a thumbnail of _image, and only writes to ReferenceSetService when saved or
 * deleted. Each step-list change mutates _steps and then awaits RunPipeline, and the script editor
 * validates _scriptDraft before copying it into the step being edited.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CorUI.Services;
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Components;
using Zalralix.ImageLab;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Zalralix.Services.ImageLab.Steps;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.SeltaVex.Logger;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Zalralix.Pages
{
    public partial class ImageLab : ZalralixWindow, IAsyncDisposable
    {
        private async Task RemoveProjectDirectory(LoadedStepProject project)
        {
            // The dialog text states that only the entry is dropped from Zalralix and the folder
            // on disk stays.
            var confirmed = await AlertService.ShowConfirm(
                L["Remove step project?"],
                L["\"{0}\" is only removed from Zalralix; the directory itself stays untouched.", project.Name],
                new AlertConfirmOptions {
                    ConfirmButton = L["Remove"], CancelButton = L["Cancel"], Style = AlertStyle.Warning });
            // The result is compared with true, so any other result leaves the project list
            // unchanged.
            if (confirmed == true) await StepProjects.RemoveProject(project.Path);
        }

        private async Task ReloadProjects() => await StepProjects.Reload();

        private async Task CreateStepProject()
        {
            var folder = await FilePicker.PickFolderAsync(new FolderPickerOptions { Title = L["New step project..."] });
            // Cancelling the folder picker or entering a blank name ends the command before
            // anything is created.
            if (string.IsNullOrEmpty(folder)) return;
            var name = await AlertService.ShowInput(L["New step project..."], L["Enter a name for the step"],
                new AlertInputOptions { DefaultValue = L["My step"] });
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                // The trimmed name and the current OS user name go to the scaffolder, and the new
                // folder is registered before its package file is opened. A scaffolding or
                // registration failure is shown as an alert instead of being thrown.
                var created = StepScaffolder.Create(folder, name.Trim(), Environment.UserName);
                await StepProjects.AddProject(folder);
                OpenInEditor(created.PackagePath);
            }
            catch (Exception ex)
            {
                await AlertService.ShowError(L["New step project..."], ex.Message);
            }
        }

        private void OpenInEditor(string path)
        {
            // UseShellExecute lets the operating system open the path with its associated
            // application. A failure is only logged as a warning and is not shown to the user.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { RLog.Warning("Cannot open {Path}: {Message}", path, ex.Message); }
        }

        private async Task LoadProjectRecipe(string path)
        {
            try
            {
                var recipe = ImageLabRecipeCodec.ImportJson(await File.ReadAllTextAsync(path));
                // The codec returns null when the JSON is not a recipe. That case gets its own
                // message, while read or parse exceptions show their own text through the catch
                // below.
                if (recipe == null) { await AlertService.ShowError(L["Image Lab"], L["The file does not contain a valid recipe."]); return; }
                await LoadRecipe(recipe, false);
                // The manager closes only after the recipe has loaded without throwing, so it
                // stays open when there is an error.
                CloseProjectManager();
            }
            catch (Exception ex) { await AlertService.ShowError(L["Image Lab"], ex.Message); }
        }

        private async Task OpenProjectImage(string path)
        {
            try
            {
                var loaded = await _loader.LoadFile(path);
                await SetImage(loaded);
                // Once a file is loaded directly, no source remains selected in the page's source
                // list.
                _selectedSourceId = null;
                CloseProjectManager();
            }
            catch (Exception ex) { await AlertService.ShowError(L["Open image file"], ex.Message); }
        }

        // --- reference sets --------------------------------------------------

        private async Task OpenReferenceManager()
        {
            // The list is fetched again each time the manager opens, and it starts on the list
            // view because no set is being edited.
            _referenceSets = await ReferenceSetService.GetReferenceSets();
            _editingSet = null;
            _showReferenceManager = true;
        }

        private void CloseReferenceManager() { _showReferenceManager = false; _editingSet = null; }

        private void NewReferenceSet() =>
            _editingSet = new ReferenceSet { Name = L["New reference set"] };

        private void UseTemplate(ReferenceSet template) => _editingSet = CloneReferenceSet(template);

        /// <summary>
        /// Each list and each Features dictionary is rebuilt, so editing the copy leaves the
        /// template's collections unchanged. ThumbnailPng keeps the same byte array, and Identifier
        /// is not copied.
        /// </summary>
        private static ReferenceSet CloneReferenceSet(ReferenceSet source) => new()
        {
            Name = source.Name,
            Mode = source.Mode,
            Modality = source.Modality,
            RecipeSteps = source.RecipeSteps.Select(step => new ImageRecipeStep {
                TypeId = step.TypeId, Enabled = step.Enabled, ParametersJson = step.ParametersJson }).ToList(),
            FeatureWeights = source.FeatureWeights.Select(weight => new ReferenceFeatureWeight {
                MetricId = weight.MetricId, Weight = weight.Weight }).ToList(),
            References = source.References.Select(reference => new ReferenceSample {
                Label = reference.Label, Type = reference.Type, Product = reference.Product,
                SizeRangeMinUm = reference.SizeRangeMinUm, SizeRangeMaxUm = reference.SizeRangeMaxUm,
                OrdinalIndex = reference.OrdinalIndex,
                Features = new Dictionary<string, double>(reference.Features),
                ThumbnailPng = reference.ThumbnailPng }).ToList(),
        };

        /// <summary>Take the selected stage's metrics and thumbnail as a reference (features dict, NaN excluded).</summary>
        private void CaptureFeaturesInto(ReferenceSample reference)
        {
            // Without a loaded image or a selected stage this does nothing and leaves the
            // reference as it was.
            if (_image == null || SelectedStage is not { } stage) return;
            // Metrics whose value is NaN are dropped. ToDictionary throws if two remaining metrics
            // share an Id.
            reference.Features = stage.Metrics
                .Where(metric => !double.IsNaN(metric.Value))
                .ToDictionary(metric => metric.Id, metric => metric.Value);
            reference.ThumbnailPng = MakeThumbnail(_image);
        }

        private void EditReferenceSet(ReferenceSet set) => _editingSet = set;

        private void BackToReferenceList() => _editingSet = null;

        private void CaptureRecipeIntoSet()
        {
            if (_editingSet is null) return;
            // Only the step list is kept from the recipe built out of the current _steps, so the
            // empty name passed in is not used.
            _editingSet.RecipeSteps = ImageLabRecipeCodec.ToRecipe("", _steps).Steps;
        }

        private void AddCurrentReference()
        {
            if (_editingSet is null || _image == null || SelectedStage is not { } stage) return;
            // The first reference added to an empty set also captures the current recipe, so the
            // set records the pipeline that produced its features.
            if (_editingSet.RecipeSteps.Count == 0) CaptureRecipeIntoSet();
            var features = stage.Metrics.Where(metric => !double.IsNaN(metric.Value))
                .ToDictionary(metric => metric.Id, metric => metric.Value);
            // Default weights are only filled in once, from the first captured features, and are
            // never overwritten after that.
            if (_editingSet.FeatureWeights.Count == 0) _editingSet.FeatureWeights = DefaultFeatureWeights(features.Keys);
            _editingSet.References.Add(new ReferenceSample {
                Label = _image.SourceLabel,
                OrdinalIndex = _editingSet.Mode == ReferenceSetMode.Ordinal ? _editingSet.References.Count + 1 : null,
                Features = features,
                ThumbnailPng = MakeThumbnail(_image) });
        }

        private void RemoveReference(ReferenceSample reference) => _editingSet?.References.Remove(reference);

        private static List<ReferenceFeatureWeight> DefaultFeatureWeights(IEnumerable<string> metricIds)
        {
            // The order of this list sets the order of the default weights. Ids the stage did not
            // report are left out.
            string[] preferred = ["size.areaWeightedDiameter", "size.d50", "size.d10", "size.d90", "size.cv",
                "shape.meanCircularity", "shape.meanSolidity", "shape.meanAspect",
                "particles.numberDensity", "particles.areaCoverage"];
            var available = metricIds.ToHashSet();
            // Each default weight is 1.0. If the features contain only size.d50 and
            // shape.meanAspect, the result is those two in that order.
            return preferred.Where(available.Contains).Select(id => new ReferenceFeatureWeight { MetricId = id, Weight = 1.0 }).ToList();
        }

        private IReadOnlyList<string> AvailableReferenceMetrics()
        {
            if (_editingSet is null) return Array.Empty<string>();
            // The union of every reference's feature keys and every weighted id, so a weight stays
            // listed even when no reference holds that metric. The list is sorted ordinally to
            // give a stable display order.
            var ids = _editingSet.References.SelectMany(reference => reference.Features.Keys).ToHashSet();
            foreach (var weight in _editingSet.FeatureWeights) ids.Add(weight.MetricId);
            return ids.OrderBy(id => id, StringComparer.Ordinal).ToList();
        }

        private double WeightFor(string metricId) =>
            _editingSet?.FeatureWeights.FirstOrDefault(weight => weight.MetricId == metricId)?.Weight ?? 0;

        private void SetWeightFor(string metricId, double value)
        {
            if (_editingSet is null) return;
            var existing = _editingSet.FeatureWeights.FirstOrDefault(weight => weight.MetricId == metricId);
            // A positive value adds or updates the entry, while zero or a negative value removes
            // it. A metric therefore has at most one weight entry, and it is never zero.
            if (value > 0)
            {
                if (existing is null) _editingSet.FeatureWeights.Add(new ReferenceFeatureWeight { MetricId = metricId, Weight = value });
                else existing.Weight = value;
            }
            else if (existing is not null) _editingSet.FeatureWeights.Remove(existing);
        }

        private async Task SaveEditingSet()
        {
            if (_editingSet is null) return;
            var saved = await ReferenceSetService.SaveReferenceSet(_editingSet);
            // The returned Identifier is copied back, so the set counts as saved and a later
            // delete goes through the service. The list is then reloaded to match what is stored.
            _editingSet.Identifier = saved.Identifier;
            _referenceSets = await ReferenceSetService.GetReferenceSets();
        }

        private async Task DeleteReferenceSet(ReferenceSet set)
        {
            // A set without an Identifier has never been saved, so it is removed locally with no
            // confirmation and no service call.
            if (!string.IsNullOrEmpty(set.Identifier))
            {
                if (await AlertService.ShowConfirm(L["Delete reference set"], L["Delete reference set '{0}'?", set.Name],
                    new AlertConfirmOptions { Style = AlertStyle.Danger, ConfirmButton = L["Delete"] }) != true) return;
                await ReferenceSetService.DeleteReferenceSet(set.Identifier);
            }
            _referenceSets.Remove(set);
            if (_editingSet == set) _editingSet = null;
        }

        private static byte[] MakeThumbnail(LayerStack stack, int maxSize = 220)
        {
            using var image = Image.LoadPixelData<Rgba32>(LayerImaging.Compose(stack), stack.Width, stack.Height);
            var scale = Math.Min(maxSize / (double)stack.Width, maxSize / (double)stack.Height);
            // Images are only scaled down, keeping their aspect ratio, and each side is at least 1
            // pixel. With a 1000x500 image, scale = min(0.22, 0.44) = 0.22, which gives 220x110. A
            // 200x100 image has scale 1.1 and keeps its size.
            if (scale < 1) image.Mutate(context => context.Resize(Math.Max(1, (int)(stack.Width * scale)), Math.Max(1, (int)(stack.Height * scale))));
            using var memory = new MemoryStream();
            image.SaveAsPng(memory);
            return memory.ToArray();
        }

        private string ReferenceSetModeLabel(ReferenceSetMode mode) => mode switch
        {
            ReferenceSetMode.Ordinal => L["Ordinal ladder (interpolated index)"],
            _ => L["Categorical (nearest class)"],
        };

        private string ModalityLabel(ImagingModality modality) => modality switch
        {
            ImagingModality.BrightField => L["Bright field"],
            ImagingModality.DarkField => L["Dark field"],
            _ => L["Unspecified"],
        };

        /// <summary>
        /// Type ids that are not in the registry fall back to the "puzzle" icon and to the raw id
        /// as the name.
        /// </summary>
        private string StepTypeIcon(string typeId) => Registry.Supported.FirstOrDefault(type => type.TypeId == typeId)?.Icon ?? "puzzle";
        private string StepTypeName(string typeId) => Registry.Supported.FirstOrDefault(type => type.TypeId == typeId)?.DisplayName ?? typeId;

        /// <summary>
        /// Flat list of add-menu items: category headers (prefixed so they can be told apart)
        /// followed by their step types, grouped by category.
        /// </summary>
        private List<string> AddStepMenuItems()
        {
            var result = new List<string>();
            foreach (var category in Registry.MenuCategories)
            {
                var types = Registry.Supported.Where(type => type.Category == category).ToList();
                // Categories with no supported types get no header.
                if (types.Count == 0) continue;
                result.Add(CategoryHeaderPrefix + category);
                result.AddRange(types.Select(type => type.TypeId));
            }
            return result;
        }

        private async Task OnAddStepSelected(string? typeId)
        {
            // Selecting a header entry, recognised by CategoryHeaderPrefix, or a null selection
            // does nothing.
            if (typeId is not null && !typeId.StartsWith(CategoryHeaderPrefix)) await AddStep(typeId);
        }

        private async Task AddStep(string typeId)
        {
            // Unknown type ids make CreateStep return null, and the step list is left unchanged.
            var step = Registry.CreateStep(typeId);
            if (step == null) return;
            _steps.Add(step);
            // The new step is selected, and a script step also opens the editor, before the
            // pipeline runs.
            _selectedStageId = step.InstanceId;
            if (step is CSharpScriptStep script) OpenScriptEditor(script);
            await RunPipeline();
        }

        private async Task RemoveStep(ImageLabStep step)
        {
            _steps.Remove(step);
            // The selection is cleared only when the removed step was the one selected.
            if (_selectedStageId == step.InstanceId) _selectedStageId = null;
            await RunPipeline();
        }

        private async Task MoveStep(ImageLabStep step, int delta)
        {
            var index = _steps.IndexOf(step);
            var target = index + delta;
            // A step that is not in the list, or a move past either end, is ignored. For example,
            // index 0 with delta -1 gives target -1 and nothing changes. Otherwise the two steps
            // are swapped and the pipeline runs again.
            if (index < 0 || target < 0 || target >= _steps.Count) return;
            (_steps[index], _steps[target]) = (_steps[target], _steps[index]);
            await RunPipeline();
        }

        private void SelectStage(string stageId)
        {
            _selectedStageId = stageId;
            // Only the layer previews are refreshed here, because changing the selection does not
            // rerun the pipeline.
            RefreshLayerPreviews();
        }

        // --- C# script assistant -----------------------------------------------

        private bool EditingAiScript => _editingScript is AiGeneratedScriptStep;

        private void OpenScriptEditor(CSharpScriptStep step)
        {
            _editingScript = step;
            _scriptDraft = step.Code;
            // Diagnostics and dispose warnings are replaced with new lists, not cleared, which
            // changes their reference for the ScriptEditorDiagnostics cache.
            _scriptDiagnostics = new List<string>();
            _disposeWarnings = new List<DisposeWarning>();
        }

        /// <summary>
        /// The prompt includes CSharpScriptStep.DefaultCode as the API contract and the current
        /// draft. Compile diagnostics are added only when there are any.
        /// </summary>
        private string BuildScriptAssistPrompt() => string.Concat(
            "You write C# scripts for the Zalralix Image Lab (a Roslyn C# script step inside an OpenCvSharp image-processing pipeline). ",
            "The full OpenCvSharp API and RilNetCalculations are available.\r\n\r\n",
            "The script API contract - globals, conventions and a working example - is this default template:\r\n```csharp\r\n", CSharpScriptStep.DefaultCode, "\r\n```\r\n\r\n",
            "Rules:\r\n",
            "- The script body is a C# script (top-level statements, no class and no Main).\r\n",
            "- Read and write the image via the Image global (an OpenCvSharp Mat); dispose intermediate Mats or assign them to Image.\r\n",
            "- Report numeric results via Report(id, label, value, unit) - id is a stable metric key, label the display name, value a double, unit optional - and problems via Warn(text).\r\n\r\n",
            "The user's current script is:\r\n```csharp\r\n", _scriptDraft, "\r\n```\r\n",
            _scriptDiagnostics.Count > 0 ? "Current compile diagnostics:\n" + string.Join("\n", _scriptDiagnostics) : "",
            "\r\n\r\nReply with ONLY the complete new script inside a fenced code block. No explanation.");

        /// <summary>
        /// Compiles <paramref name="code"/> off the UI thread and returns its diagnostics ([] when
        /// it compiles). Static: needs no instance state.
        /// </summary>
        private static Task<IReadOnlyList<string>> ValidateScriptAsync(string code)
            => Task.Run<IReadOnlyList<string>>(() => CSharpScriptStep.Validate(code));

        /// <summary>Takes an AI-generated script: fills the draft and, for an AI step, applies it at once.</summary>
        private async Task ApplyAiScript(string script)
        {
            // An AI step applies the script at once. For any other script step only the draft
            // changes, and the user applies it.
            _scriptDraft = script.Trim();
            _scriptDiagnostics = new List<string>();
            if (EditingAiScript) await ApplyScript();
        }

        private void CloseScriptEditor() => _editingScript = null;

        /// <summary>
        /// Code completion for the script editor, on a background thread. Static: needs no editor state.
        /// </summary>
        private static Task<(int Replacement, List<ScriptCompletionItem> Items)> CompleteScript(string code, int caret, CancellationToken cancellationToken)
            => ScriptCompletionService.GetCompletions(code, caret, cancellationToken);

        /// <summary>
        /// The compile diagnostics in the form <see cref="CodeEditor"/> understands - cached so the
        /// editor does not reparse on every render.
        /// </summary>
        private IReadOnlyList<EditorDiagnostic>? ScriptEditorDiagnostics
        {
            get
            {
                // The cache is checked by reference, not by content. It therefore depends on
                // _scriptDiagnostics being replaced with a new list, as every assignment in this
                // class does, rather than changed in place.
                if (!ReferenceEquals(_editorDiagnosticsSource, _scriptDiagnostics))
                {
                    _editorDiagnosticsSource = _scriptDiagnostics;
                    // Lines shaped like "(12,5): message" become an EditorDiagnostic built from
                    // the two numbers and the text. Lines that do not match are dropped.
                    _editorDiagnostics = _scriptDiagnostics
                        .Select(diagnostic => System.Text.RegularExpressions.Regex.Match(diagnostic, @"^\((\d+),(\d+)\): (.*)$", System.Text.RegularExpressions.RegexOptions.Singleline))
                        .Where(match => match.Success)
                        .Select(match => new EditorDiagnostic(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), match.Groups[3].Value))
                        .ToList();
                }
                return _editorDiagnostics;
            }
        }

        private async Task ApplyScript()
        {
            // _scriptRunning blocks a second apply while one is running, and the finally block
            // clears it on an early return or an exception.
            if (_editingScript == null || _scriptRunning) return;
            _scriptRunning = true;
            try
            {
                _scriptDiagnostics = await Task.Run(() => CSharpScriptStep.Validate(_scriptDraft));
                // Code that fails to compile is not stored in the step, and the pipeline does not
                // run. The editor shows the diagnostics.
                if (_scriptDiagnostics.Count > 0) return;
                _disposeWarnings = ScriptDisposeAnalyzer.Analyze(_scriptDraft);
                _editingScript.Code = _scriptDraft;
                // The edited step is selected before the pipeline runs again, so its stage output
                // is the one shown.
                _selectedStageId = _editingScript.InstanceId;
                await RunPipeline();
            }
            finally
            {
                _scriptRunning = false;
            }
        }
    }
}
