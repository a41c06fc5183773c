/*
 * Hosts an image analysis window that loads an image from a measurement's sources or from a file,
 * applies a calibration, runs the step pipeline and can grade the result against a reference set.
 * Initialization reads recipes, calibration profiles and reference sets, then, when both a bundle
 * and a measurement id are given, describes the sources and selects the first one. That selection
 * flows through OnSourceSelected to SetImage, which calibrates the image, runs the pipeline,
 * resets the viewer and regrades when a set is active. The component also acts as an
 * IImageLabSession registered with Sessions, so intents read its state through Describe and change
 * it through Apply, which runs on the renderer via InvokeAsync. After render, a JavaScript viewer
 * module is bound to the viewport element and handed a .NET reference to this component.
 */
using CorUI.Services.Alert;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.ImageLab;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Zalralix.Services.ImageLab.Projects;
using Zalralix.Services.ImageLab.Steps;
using Zalralix.Services.Intents.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.SolneLia.Business.Particles;
using SixLabors.ImageSharp;
using System.Globalization;

namespace Zalralix.Pages
{
    public partial class ImageLab : ZalralixWindow, IAsyncDisposable, IImageLabSession
    {
        [Inject] private IMeasurementService MeasurementService { get; set; }
        [Inject] private CorUI.Services.IFilePickerService FilePicker { get; set; }
        [Inject] private CorUI.Services.Alert.IAlertService AlertService { get; set; }
        [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; }
        [Inject] private ImageLabStepRegistry Registry { get; set; }
        [Inject] private StepProjectService StepProjects { get; set; }
        [Inject] private StepProjectScaffolder StepScaffolder { get; set; }
        [Inject] private ImageLabPipelineRunner Runner { get; set; }
        [Inject] private IImageRecipeService RecipeService { get; set; }
        [Inject] private ICalibrationProfileService CalibrationService { get; set; }
        [Inject] private IReferenceSetService ReferenceSetService { get; set; }
        [Inject] private IImageRecipeAnalysisService AnalysisService { get; set; }
        [Inject] private ImageLabSessions Sessions { get; set; }

        /// <summary>
        /// A measurement is loaded on initialization only when both BundleId and MeasurementId are
        /// set; with either missing, the lab stays empty until a file is opened.
        /// </summary>
        [Parameter] public string? BundleId { get; set; }
        [Parameter] public string? MeasurementId { get; set; }
        /// <summary>The scope of the table window the lab is shown in; null in a window of its own.</summary>
        [Parameter] public string Scope { get; set; }

        /// <summary>
        /// Created in OnInitializedAsync, which is why later uses assert it is not null.
        /// </summary>
        private ImageLabImageLoader? _loader;

        private CompactMeasurement? _measurement;
        private string? _selectedSourceId;
        private LayerStack? _image;
        private string? _memoryNote;
        private string? _selectedStageId;
        /// <summary>
        /// Falls back to the last stage when no stage is selected or the selected id is no longer
        /// in the run, for example after Apply clears the selection; it is null only when there are
        /// no stages.
        /// </summary>
        private ImageLabStageResult? SelectedStage => _stages.FirstOrDefault(stage => stage.StepInstanceId == _selectedStageId) ?? _stages.LastOrDefault();
        /// <summary>
        /// Uses the histogram of the chosen tab if the stage has it, otherwise the stage's first
        /// histogram, and null when the stage has none.
        /// </summary>
        private ImageLabHistogram? ActiveHistogram(ImageLabStageResult stage) =>
            stage.Histograms.FirstOrDefault(histogram => histogram.Id == _histogramTab) ?? stage.Histograms.FirstOrDefault();

        /// <summary>
        /// An unknown histogram id gets the same green as the size histogram.
        /// </summary>
        private static string HistogramColor(string histogramId) => histogramId switch
        {
            "hist.size" => "#22c55e",
            "hist.brightness" => "#f59e0b",
            "hist.circularity" => "#3b82f6",
            "hist.aspect" => "#a855f7",
            _ => "#22c55e",
        };

        private bool _running;
        private ViewerBackground _background = ViewerBackground.Checkerboard;
        private string _histogramTab = "hist.size";

        /// <summary>
        /// These two values share _calibrationSelection with profile identifiers;
        /// CalibrationOptions lists "none" first, the profiles next and "custom" last.
        /// </summary>
        private const string CalibrationNone = "none";
        private const string CalibrationCustom = "custom";
        /// <summary>
        /// Held in µm per pixel; SelectedMillimetersPerPixel divides it by 1000, and a null, zero
        /// or negative value counts as no calibration.
        /// </summary>
        private double? _customMicrometersPerPixel;
        private bool _showCalibrationManager;

        private bool _showReferenceManager;
        private bool _showProjectManager;
        private ReferenceSet? _editingSet;
        /// <summary>
        /// Marks that no reference set is chosen for grading; GradeOptions offers it first, and
        /// RunMatch returns on it without running anything.
        /// </summary>
        private const string GradeNone = "";
        private ReferenceSet? _matchSet;
        private ReferenceMatcher.MatchResult? _matchResult;
        private ReferenceSample? _matchNearest;
        private string? _matchError;
        private bool _matching;
        private ParticleColorClass? _pickTarget;

        private CancellationTokenSource? _runCancellation;

        private ImageRecipe? _loadedRecipe;
        private MeasurementBundle? _bundle;
        private bool _applying;
        private (int Done, int Total) _applyProgress;

        private bool _compareMode;
        private bool _comparing;
        private int _compareProgress;
        private string _rankMetricId = "size.d50_mm";
        private CancellationTokenSource? _compareCancellation;

        private ElementReference _viewportRef;
        private string? _viewerElementId;
        private IJSObjectReference? _module;
        private IJSObjectReference? _viewer;
        private bool _measuring;
        /// <summary>
        /// First point of a measuring line still being drawn; SetImage clears it together with the
        /// finished lines.
        /// </summary>
        private (double X, double Y)? _measureStart;
        /// <summary>
        /// The pixel size the image arrived with, saved in SetImage before WithCalibration replaces
        /// it with the selected calibration.
        /// </summary>
        private double? _sourceMillimetersPerPixelX;
        private double? _sourceMillimetersPerPixelY;
        /// <summary>
        /// Created once and passed to every viewer init so the script can call back into this
        /// component; a rebound viewer reuses it.
        /// </summary>
        private DotNetObjectReference<ImageLab>? _selfRef;

        private const string CategoryHeaderPrefix = "header:";
        private CSharpScriptStep? _editingScript;
        private bool _scriptRunning;
        private bool _scriptAiAssistOpen;

        private List<string> _editorDiagnosticsSource = [];

        /// <summary>
        /// Recipes, profiles and reference sets are loaded before any image, because SetImage
        /// matches calibration profiles by image size and may call RunMatch, which looks up
        /// reference sets.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            Title = L["Image Lab"];
            _loader = new ImageLabImageLoader(MeasurementService);
            StepProjects.Changed += OnProjectsChanged;
            StepProjects.CompilingChanged += OnCompilingChanged;
            await StepProjects.Initialize();

            _recipes = await RecipeService.GetRecipes();
            _calibrationProfiles = await CalibrationService.GetProfiles();
            _referenceSets = await ReferenceSetService.GetReferenceSets();

            if (BundleId != null && MeasurementId != null)
            {
                _measurement = await MeasurementService.GetCompactMeasurement(BundleId, MeasurementId);
                // When the measurement is not found, the bundle, sources and activations are not
                // read either, so the lab opens without an image.
                if (_measurement != null)
                {
                    _bundle = await MeasurementService.GetMeasurementBundle(BundleId);
                    _sources = ImageLabImageLoader.DescribeSources(_measurement, _bundle);
                    _activations = await AnalysisService.GetActivations(BundleId);
                    // A measurement with no describable sources leaves the viewer empty; otherwise
                    // the first source is shown straight away.
                    if (_sources.Count > 0)
                    {
                        await OnSourceSelected(_sources[0].Id);
                    }
                }
            }
            // Registration comes last, so intents only see a session whose initial image and
            // pipeline run are already done.
            Sessions.Register(this);
        }

        IReadOnlyList<ImageLabSource> IImageLabSession.Sources => _sources;

        /// <summary>
        /// Steps are saved when they are the loaded recipe's, compared as a recipe stores them; a
        /// built-in recipe is not tracked as loaded, so its steps count as unsaved like any others.
        /// </summary>
        bool IImageLabSession.HasUnsavedSteps => _steps.Count > 0 && (_loadedRecipe == null
            || !ImageLabRecipeCodec.ToRecipe("", ImageLabRecipeCodec.Load(_loadedRecipe, Registry).Steps).Steps.Select(step => (step.TypeId, step.Enabled, step.ParametersJson))
                .SequenceEqual(ImageLabRecipeCodec.ToRecipe("", _steps).Steps.Select(step => (step.TypeId, step.Enabled, step.ParametersJson))));

        /// <summary>
        /// An intent's change goes the way the user's own would: the source is selected, then a
        /// recipe is loaded or the steps replaced; marks are read again with the bundle.
        /// </summary>
        Task IImageLabSession.Apply(ImageLabChange change) => InvokeAsync(async () =>
        {
            // The bundle is read again before the source is selected or any run below, so a run
            // triggered by this same change works with the refreshed bundle.
            if (change.ReloadMarks && BundleId != null)
            {
                _bundle = await MeasurementService.GetMeasurementBundle(BundleId);
            }
            if (change.SourceId != null)
            {
                await OnSourceSelected(change.SourceId);
            }
            if (change.Recipe != null)
            {
                await LoadRecipe(change.Recipe, change.RecipeLoaded);
            }
            else if (change.Steps != null)
            {
                // The step list is replaced in place and the stage selection cleared, so
                // SelectedStage falls back to the last stage of the new run.
                _steps.Clear();
                _steps.AddRange(change.Steps);
                _selectedStageId = null;
                await RunPipeline();
            }
            else if (change.ReloadMarks)
            {
                // Reloaded marks with no step or recipe change still need a run to show them.
                await RunPipeline();
            }
            StateHasChanged();
        });

        /// <summary>
        /// Builds a snapshot with snake_case names for intents; image size and pixel sizes are null
        /// while no image is loaded, and recipe is null when none is tracked as loaded.
        /// </summary>
        Task<object> IImageLabSession.Describe() => Task.FromResult<object>(new
        {
            bundle_id = BundleId,
            measurement_id = MeasurementId,
            measurement = _measurement?.Name,
            sources = _sources.Select(source => new { id = source.Id, label = source.Label, heightmap = source.IsHeightmap }).ToList(),
            source = _selectedSourceId,
            width = _image?.Width,
            height = _image?.Height,
            millimetres_per_pixel_x = _image?.MillimetersPerPixelX,
            millimetres_per_pixel_y = _image?.MillimetersPerPixelY,
            recipe = _loadedRecipe == null ? null : new { id = _loadedRecipe.Identifier, name = _loadedRecipe.Name },
            steps = _steps.Select(ImageLabIntentSupport.DescribeStep).ToList(),
            unsaved_steps = ((IImageLabSession)this).HasUnsavedSteps,
            run = ImageLabIntentSupport.DescribeStages(_stages),
        });

        /// <summary>
        /// The viewer is bound only while an image is shown outside compare mode on a supported
        /// platform, and again whenever the viewport element's id differs from the one last bound,
        /// such as after the element is rendered anew. The previous viewer is disposed first, the
        /// module is imported once and kept, and the bound id is stored only when init returns a
        /// viewer, so a null result is retried on the next render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            string? viewportId = _viewportRef.Id;
            if (_image != null && !_compareMode && ImageLabSupport.IsSupported
                && !string.IsNullOrEmpty(viewportId) && viewportId != _viewerElementId)
            {
                if (_viewer != null)
                {
                    await _viewer.DisposeAsync();
                    _viewer = null;
                }
                _module ??= await Js.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Zalralix/Pages/ImageLab.razor.js");
                _selfRef ??= DotNetObjectReference.Create(this);
                _viewer = await _module.InvokeAsync<IJSObjectReference>("init", _viewportRef, _selfRef);
                _viewerElementId = _viewer == null ? null : viewportId;
            }
        }

        /// <summary>
        /// An id that matches no source is passed to the localizer as its own label.
        /// </summary>
        private string SourceLabel(string sourceId) => L[_sources.FirstOrDefault(source => source.Id == sourceId)?.Label ?? sourceId];

        /// <summary>
        /// Ignores the call when there is no measurement or the id is unknown. The selection is set
        /// before loading, so it stays on the new source even if loading fails; failures and
        /// exceptions are shown as alerts instead of being thrown. The default contrast step is
        /// added before SetImage so the first pipeline run already includes it.
        /// </summary>
        private async Task OnSourceSelected(string sourceId)
        {
            if (_measurement == null)
            {
                return;
            }
            ImageLabSource? source = _sources.FirstOrDefault(candidate => candidate.Id == sourceId);
            if (source == null)
            {
                return;
            }
            _selectedSourceId = sourceId;
            try
            {
                LayerStack? loaded = await _loader!.LoadFromMeasurement(_measurement, source);
                if (loaded == null)
                {
                    await AlertService.ShowError(L["Image Lab"], L["The selected source could not be loaded."]);
                    return;
                }
                AddDefaultContrast(source);
                await SetImage(loaded);
            }
            catch (Exception ex)
            {
                await AlertService.ShowError(L["Image Lab"], ex.Message);
            }
        }

        /// <summary>
        /// Adds a CLAHE contrast step only for a non-heightmap source and only while the step list
        /// is empty; if the registry returns no step, the list stays empty.
        /// </summary>
        private void AddDefaultContrast(ImageLabSource source)
        {
            if (!source.IsHeightmap && _steps.Count == 0)
            {
                ImageLabStep? step = Registry.CreateStep("clahe-contrast");
                if (step != null)
                {
                    _steps.Add(step);
                }
            }
        }

        /// <summary>
        /// Only the first picked file is used, and an empty pick does nothing.
        /// </summary>
        private async Task OpenFile()
        {
            IReadOnlyList<string> files = await FilePicker.PickFilesAsync(new CorUI.Services.FilePickerOptions
            {
                Title = L["Open image file"],
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*",
            });
            if (files.Count == 0)
            {
                return;
            }
            try
            {
                LayerStack loaded = await _loader!.LoadFile(files[0]);
                await SetImage(loaded);
                // Cleared after SetImage succeeds, so a measurement source is no longer marked
                // once a file is shown; if loading throws, the previous selection is kept.
                _selectedSourceId = null;
            }
            catch (Exception ex)
            {
                await AlertService.ShowError(L["Open image file"], ex.Message);
            }
        }

        /// <summary>
        /// Each new image clears measuring lines and the pending measuring point before anything
        /// runs. A profile whose MatchWidth and MatchHeight equal the image size, for example 2048
        /// and 1536 for a 2048×1536 image, becomes the selection; with no match, the previous
        /// selection is kept.
        /// </summary>
        private async Task SetImage(LayerStack image)
        {
            _image = image;
            _sourceMillimetersPerPixelX = image.MillimetersPerPixelX;
            _sourceMillimetersPerPixelY = image.MillimetersPerPixelY;
            _measureLines.Clear();
            _measureStart = null;
            CalibrationProfile? matching = _calibrationProfiles.FirstOrDefault(profile =>
                profile.MatchWidth == image.Width && profile.MatchHeight == image.Height);
            if (matching != null)
            {
                _calibrationSelection = matching.Identifier;
            }
            // The selected calibration replaces the image's own pixel size; a null result leaves
            // the image without calibration.
            _image = _image.WithCalibration(SelectedMillimetersPerPixel());
            await RunPipeline();
            if (_viewer != null)
            {
                await _viewer.InvokeVoidAsync("reset");
            }
            // Grading is redone for the new image only while a reference set is chosen.
            if (_activeReferenceSetId != GradeNone)
            {
                await RunMatch();
            }
        }

        /// <summary>
        /// Sets without references are left out, since matching would have nothing to compare
        /// against.
        /// </summary>
        private IReadOnlyList<string> GradeOptions()
        {
            List<string> options = [GradeNone];
            options.AddRange(_referenceSets.Where(set => set.References.Count > 0).Select(set => set.Identifier));
            return options;
        }

        /// <summary>
        /// An id whose set no longer exists shows the same prompt as no selection.
        /// </summary>
        private string GradeLabel(string id) => id == GradeNone
            ? L["Grade against…"]
            : _referenceSets.FirstOrDefault(set => set.Identifier == id)?.Name ?? L["Grade against…"];

        private async Task OnActiveReferenceSetChanged(string id)
        {
            _activeReferenceSetId = id;
            await RunMatch();
        }

        /// <summary>
        /// Earlier results and errors are cleared first, so no earlier grade stays shown when the
        /// method returns early.
        /// </summary>
        private async Task RunMatch()
        {
            _matchResult = null;
            _matchNearest = null;
            _matchError = null;
            _matchSet = _referenceSets.FirstOrDefault(set => set.Identifier == _activeReferenceSetId);
            if (_activeReferenceSetId == GradeNone || _image == null || _matchSet == null)
            {
                return;
            }
            if (_matchSet.References.Count == 0 || _matchSet.RecipeSteps.Count == 0)
            {
                _matchError = L["This set has no references or recipe yet."];
                return;
            }
            _matching = true;
            try
            {
                // The set's own recipe runs on the current image, independently of the steps in
                // the editor, and this run cannot be cancelled.
                List<ImageLabStep> steps = ImageLabRecipeCodec.ToSteps(new ImageRecipe { Steps = _matchSet.RecipeSteps }, Registry, out _);
                ImageLabRunResult result = await Runner.Run(_image, steps, CancellationToken.None);
                // Features come from the last stage that produced metrics, or from the final stage
                // when none did.
                ImageLabStageResult stage = result.Stages.LastOrDefault(candidate => candidate.Metrics.Count > 0) ?? result.Stages[^1];
                // NaN metrics are dropped; a duplicate metric id would make ToDictionary throw,
                // which ends up in _matchError.
                Dictionary<string, double> sampleFeatures = stage.Metrics
                    .Where(metric => !double.IsNaN(metric.Value))
                    .ToDictionary(metric => metric.Id, metric => metric.Value);
                _matchSampleFeatures = sampleFeatures;
                // The unit of size.d50 is kept so that SampleD50Um can convert the value to µm.
                _matchSampleD50Unit = stage.Metrics.FirstOrDefault(metric => metric.Id == "size.d50")?.Unit;
                List<ReferenceMatcher.ReferencePoint> references = _matchSet.References
                    .Select(reference => new ReferenceMatcher.ReferencePoint(reference.Label, reference.OrdinalIndex, reference.Features))
                    .ToList();
                List<ReferenceMatcher.FeatureWeight> weights = _matchSet.FeatureWeights
                    .Select(weight => new ReferenceMatcher.FeatureWeight(weight.MetricId, weight.Weight))
                    .ToList();
                _matchResult = ReferenceMatcher.Match(references, sampleFeatures, weights);
                // The nearest reference is found by label, so it is null when the matcher returns
                // nothing or no reference carries that label.
                _matchNearest = _matchResult == null
                    ? null
                    : _matchSet.References.FirstOrDefault(reference => reference.Label == _matchResult.NearestLabel);
            }
            catch (Exception ex)
            {
                _matchError = ex.Message;
            }
            finally
            {
                // Runs whether matching succeeded or failed, so the busy flag never stays set.
                _matching = false;
            }
        }

        /// <summary>
        /// Returns null when the image has no X pixel size, because size metrics then have no
        /// physical unit. The median size comes in µm, or in mm for coarse particles.
        /// </summary>
        private double? SampleD50Um()
        {
            if (_image?.MillimetersPerPixelX == null)
            {
                return null;
            }
            // A d50 of 0.25 reported in mm becomes 250 µm; a value in any other unit passes
            // through unchanged, and a missing d50 gives null.
            return _matchSampleFeatures.TryGetValue("size.d50", out double value) ? (_matchSampleD50Unit == "mm" ? value * 1000 : value) : null;
        }

        /// <summary>
        /// Custom values and profiles are both stored in µm per pixel, so 2.5 µm/px becomes 0.0025
        /// mm/px. "none", an unknown id and a zero value give null.
        /// </summary>
        private double? SelectedMillimetersPerPixel()
        {
            if (_calibrationSelection == CalibrationCustom)
            {
                return _customMicrometersPerPixel is > 0 ? _customMicrometersPerPixel.Value / 1000 : null;
            }
            CalibrationProfile? profile = _calibrationProfiles.FirstOrDefault(candidate => candidate.Identifier == _calibrationSelection);
            return profile?.MicrometersPerPixel > 0 ? profile.MicrometersPerPixel / 1000 : null;
        }

        private IReadOnlyList<string> CalibrationOptions()
        {
            List<string> options = [CalibrationNone];
            options.AddRange(_calibrationProfiles.Select(profile => profile.Identifier));
            options.Add(CalibrationCustom);
            return options;
        }

        /// <summary>
        /// Values are formatted with the invariant culture to at most four decimals, so 1.23456
        /// shows as 1.2346 whatever the user's locale.
        /// </summary>
        private string CalibrationLabel(string selection)
        {
            if (selection == CalibrationNone)
            {
                return L["No calibration"];
            }
            if (selection == CalibrationCustom)
            {
                return _customMicrometersPerPixel is { } value
                    ? L["Custom ({0} µm/px)", value.ToString("0.####", CultureInfo.InvariantCulture)]
                    : L["Custom value…"];
            }
            CalibrationProfile? profile = _calibrationProfiles.FirstOrDefault(candidate => candidate.Identifier == selection);
            return profile == null
                ? L["No calibration"]
                : profile.Name + " (" + profile.MicrometersPerPixel.ToString("0.####", CultureInfo.InvariantCulture) + " µm/px)";
        }

        private void OpenCalibrationManager()
        {
            _showCalibrationManager = true;
        }

        private void CloseCalibrationManager()
        {
            _showCalibrationManager = false;
        }

        /// <summary>
        /// A new profile is filled in with the current image size, so once saved it is picked
        /// automatically for images of that size. It has no identifier until SaveCalibrationProfile
        /// runs.
        /// </summary>
        private void AddCalibrationProfile()
        {
            _calibrationProfiles.Add(new CalibrationProfile
            {
                Name = L["New profile"],
                MatchWidth = _image?.Width,
                MatchHeight = _image?.Height,
            });
        }

        /// <summary>
        /// The service's identifier is copied onto the edited object, and then the whole list is
        /// replaced by what the service returns.
        /// </summary>
        private async Task SaveCalibrationProfile(CalibrationProfile profile)
        {
            CalibrationProfile saved = await CalibrationService.SaveProfile(profile);
            profile.Identifier = saved.Identifier;
            _calibrationProfiles = await CalibrationService.GetProfiles();
        }

        /// <summary>
        /// Only a profile that has an identifier is confirmed and deleted through the service; an
        /// unsaved one is simply removed from the list. Deleting the active profile resets the
        /// selection to none and reruns the pipeline on the uncalibrated image.
        /// </summary>
        private async Task DeleteCalibrationProfile(CalibrationProfile profile)
        {
            if (!string.IsNullOrEmpty(profile.Identifier))
            {
                if (!await AlertService.ShowConfirm(L["Delete profile"], L["Delete calibration profile '{0}'?", profile.Name], new AlertConfirmOptions { Style = AlertStyle.Warning, ConfirmButton = L["Delete"] }))
                {
                    return;
                }
                await CalibrationService.DeleteProfile(profile.Identifier);
                if (_calibrationSelection == profile.Identifier)
                {
                    _calibrationSelection = CalibrationNone;
                    if (_image != null)
                    {
                        _image = _image.WithCalibration(null);
                        await RunPipeline();
                    }
                }
            }
            _calibrationProfiles.Remove(profile);
        }

        private void OpenProjectManager()
        {
            _showProjectManager = true;
        }

        private void CloseProjectManager()
        {
            _showProjectManager = false;
        }

        /// <summary>
        /// An empty path means the picker was cancelled. The directory is passed on only after the
        /// user confirms the warning that its steps are compiled and run with the application's own
        /// rights.
        /// </summary>
        private async Task AddProjectDirectory()
        {
            string path = await FilePicker.PickFolderAsync(new CorUI.Services.FolderPickerOptions { Title = L["Add step project directory"] });
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            if (!await AlertService.ShowConfirm(
                L["Add step project directory"],
                L["Steps from \"{0}\" are compiled and run inside Zalralix with the same rights as the application itself. Only add directories whose code you trust.", path],
                new AlertConfirmOptions { ConfirmButton = L["Add"], CancelButton = L["Cancel"] }))
            {
                return;
            }
            await StepProjects.AddProject(path);
        }
    }
}
