/*
 * A Blazor page for editing image-classification training configurations, checking their data,
 * starting a training run and showing its progress and outcome. OnInitializedAsync subscribes to
 * the training service's events, then loads categories, configurations and Image Lab recipes.
 * Every edit goes through Update, which changes the selected configuration in place, discards the
 * current data check and saves. Analyze fills a summary, and the Train button stays disabled until
 * that summary exists. Render state is read from fields and from the service, the UI is built by
 * hand with RenderTreeBuilder, and Dispose detaches the event handlers again.
 */
using CorUI.Controls;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Ai;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.DataVault.Entities.Business.Training;

namespace Zalralix.Pages;

/// <summary>
/// The page is served at /ai-lab. It implements IDisposable so the handlers it adds to the injected
/// training service's events can be removed when the component is torn down.
/// </summary>
[Route("/ai-lab")]
public class AiLab : ZalralixWindow, IDisposable
{
    /// <summary>
    /// Count passed to GetPreviewImages, so each label's preview asks the service for at most this
    /// many images.
    /// </summary>
    const int PreviewImagesPerLabel = 8;

    /// <summary>
    /// The configuration list shown in the sidebar, as last returned by GetConfigurations. It is
    /// refreshed after a create, delete or save, and when the service reports that training has
    /// stopped.
    /// </summary>
    List<TrainingConfiguration> _configurations = new();
    /// <summary>
    /// The configuration open in the editor. Setters mutate this object directly and then save it.
    /// Each save replaces the reference with the object SaveConfiguration returns, so code should
    /// not hold on to an earlier instance.
    /// </summary>
    TrainingConfiguration? _selected;

    /// <summary>
    /// Both lists are filled by LoadCategories from one category list, split by Kind.
    /// ClassificationLabel categories feed the class picker, and Standard categories feed the
    /// filter rows.
    /// </summary>
    List<CategoryDefinition> _labelCategories = new();
    List<CategoryDefinition> _filterCategories = new();
    /// <summary>
    /// Instances of every category, fetched with a null argument. Name lookups use this list.
    /// Archived instances are dropped only where InstancesOf is used.
    /// </summary>
    List<CategoryInstance> _instances = new();
    List<ImageRecipe> _recipes = new();
    /// <summary>
    /// View-only toggles for the expert settings and the advisor panel. They belong to the page and
    /// are never written to a configuration.
    /// </summary>
    bool _expertMode;
    bool _aiAdvisorOpen;

    /// <summary>
    /// Result of the last completed data check. Null means the data has not been checked, which
    /// keeps the Train button disabled. ResetAnalysis clears it on every edit, selection change,
    /// add and delete.
    /// </summary>
    TrainingDataSummary? _summary;
    bool _analyzing;
    /// <summary>
    /// Token source for the analysis in flight. Analyze replaces it on every call, and
    /// ResetAnalysis and Dispose cancel it so a stale result is abandoned.
    /// </summary>
    CancellationTokenSource? _analyzeCancellation;
    /// <summary>
    /// Preview images keyed by label name. A key with an empty list still counts as loaded, so
    /// LoadPreview does not fetch that label again until ResetAnalysis or Analyze clears the
    /// dictionary.
    /// </summary>
    readonly Dictionary<string, List<TrainingPreviewImage>> _previews = new();
    /// <summary>
    /// Label whose preview request is running. While it is non-null every preview button is
    /// disabled, so this page issues one preview request at a time.
    /// </summary>
    string? _loadingPreviewLabel;

    /// <summary>
    /// Outcome of the latest training, shown in the banner. The completed and failed handlers each
    /// set one field and null the other, and StartTraining and SelectConfiguration null both.
    /// </summary>
    TrainingRecord? _lastRecord;
    string? _lastError;

    /// <summary>
    /// The handler delegates are kept in fields because removing an event subscription needs the
    /// same delegate instances that were added. New lambdas written in Dispose would not match
    /// them.
    /// </summary>
    Action? _onStateChanged;
    Action<TrainingProgress>? _onProgress;
    Action<TrainingRecord>? _onCompleted;
    Action<string>? _onFailed;

    [Inject] ITrainingService TrainingService { get; set; } = default!;
    [Inject] ICategoryService CategoryService { get; set; } = default!;
    [Inject] IImageRecipeService RecipeService { get; set; } = default!;
    [Inject] IAlertService AlertService { get; set; } = default!;
    [Inject] IStringLocalizer<Global> L { get; set; } = default!;

    /// <summary>
    /// Both properties read the service on every render instead of caching a value, so the banner
    /// and disabled states follow the service's current state.
    /// </summary>
    bool IsTraining => TrainingService.IsTraining;
    TrainingProgress? Progress => TrainingService.LastProgress;

    /// <summary>
    /// Supplies the advisor's system prompt. It is handed to AiAssistPanel as a Func&lt;string&gt;,
    /// so the text is built whenever the panel calls it and reflects the selection at that moment.
    /// The class list takes every instance of the selected label category, archived ones included.
    /// Example: a configuration "Welds" with two sources and instances ok and crack gives: "Welds"
    /// with 2 image source(s), label classes: ok, crack.
    /// </summary>
    string BuildTrainingAdvisorPrompt()
    {
        var labelNames = _selected == null
            ? "(no configuration selected)"
            : string.Join(", ", _instances.Where(i => i.CategoryId == _selected.LabelCategoryId).Select(i => i.Name));
        var selection = _selected == null
            ? "(none selected)"
            : $"\"{_selected.Name}\" with {_selected.ImageSourceIds.Count} image source(s), label classes: {labelNames}";
        // The error is checked before the record. A failure therefore takes precedence in the
        // prompt, although the handlers normally leave only one of the two set.
        var lastOutcome = _lastError != null
            ? $"The last training failed: {_lastError}"
            : _lastRecord != null
                ? "A previous training completed; the user can share its metrics with you."
                : "No training has run yet.";

        // A raw string literal. Indentation up to the closing quotes is stripped, and the
        // interpolated values are placed inside the prompt text.
        return $"""
            You advise a user of the Zalralix AI Lab, which trains ML.NET/TensorFlow image-classification models on measurement images. Classes come from a "classification label" category whose instances label the measurements; images come from the selected image sources, optionally preprocessed by Image Lab recipes; the data is split into training/validation via the AI-Dataset category.

            Current configuration: {selection}
            {lastOutcome}

            Give practical, concise advice about labelling, dataset size and balance, class design, preprocessing and interpreting training results. Answer in the user's language.
            """;
    }

    /// <summary>
    /// The handlers are wrapped in InvokeAsync so that field updates and StateHasChanged run on the
    /// component's dispatcher, whichever thread raises the service event.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Title = L["AI Lab"];

        // When training stops, the configurations are reloaded so the sidebar's trained time picks
        // up the new run. While training is still running, the handler only re-renders.
        _onStateChanged = () => InvokeAsync(async () =>
        {
            if (!TrainingService.IsTraining)
                await LoadConfigurations();
            StateHasChanged();
        });
        // The progress argument is ignored, because ProgressText and ProgressFraction read
        // LastProgress from the service during the re-render.
        _onProgress = _ => InvokeAsync(StateHasChanged);
        _onCompleted = record => InvokeAsync(() =>
        {
            _lastRecord = record;
            _lastError = null;
            StateHasChanged();
        });
        _onFailed = message => InvokeAsync(() =>
        {
            _lastError = message;
            _lastRecord = null;
            StateHasChanged();
        });
        // The subscriptions are made before any await. This means events raised while the initial
        // data is loading already reach the page, and Dispose removes the same four delegates.
        TrainingService.OnTrainingStateChanged += _onStateChanged;
        TrainingService.OnTrainingProgress += _onProgress;
        TrainingService.OnTrainingCompleted += _onCompleted;
        TrainingService.OnTrainingFailed += _onFailed;

        // Categories are loaded before configurations, and recipes last. RecipeOptions and
        // RecipeName read _recipes, which stays an empty list until this await finishes.
        await LoadCategories();
        await LoadConfigurations();
        _recipes = await RecipeService.GetRecipes();
    }

    async Task LoadCategories()
    {
        // The categories are fetched once and filtered twice by Kind. Categories of any other kind
        // appear in neither list.
        var categories = await CategoryService.GetCategories();
        _labelCategories = categories.Where(category => category.Kind == CategoryKind.ClassificationLabel).ToList();
        _filterCategories = categories.Where(category => category.Kind == CategoryKind.Standard).ToList();
        _instances = await CategoryService.GetInstances(null);
    }

    /// <summary>
    /// After reloading, the current selection is re-resolved by Identifier to the matching object
    /// in the new list, so the editor and the sidebar highlight point at the same instance. If no
    /// match is found, the old object stays selected. A selection without an Identifier is left
    /// untouched.
    /// </summary>
    async Task LoadConfigurations()
    {
        _configurations = await TrainingService.GetConfigurations();
        if (_selected?.Identifier != null)
            _selected = _configurations.FirstOrDefault(configuration => configuration.Identifier == _selected.Identifier) ?? _selected;
    }

    /// <summary>
    /// The new configuration gets the first classification-label category, or an empty string when
    /// none exists, which keeps CanAnalyze false until one is chosen. It also gets the first entry
    /// of AiImageSources.OptionIds as its only source. It is saved at once, and the returned object
    /// becomes the selection before the list is reloaded.
    /// </summary>
    async Task AddConfiguration()
    {
        var configuration = new TrainingConfiguration
        {
            Name = L["New model"],
            LabelCategoryId = _labelCategories.FirstOrDefault()?.Identifier ?? "",
            ImageSourceIds = new List<string> { AiImageSources.OptionIds[0] }
        };
        _selected = await TrainingService.SaveConfiguration(configuration);
        await LoadConfigurations();
        ResetAnalysis();
    }

    /// <summary>
    /// Switching selection uses the sidebar's instance directly and saves nothing. The result
    /// banner and the data check belonged to the previous configuration, so they are cleared.
    /// </summary>
    void SelectConfiguration(TrainingConfiguration configuration)
    {
        _selected = configuration;
        _lastRecord = null;
        _lastError = null;
        ResetAnalysis();
    }

    /// <summary>
    /// Deletion needs a stored Identifier and a confirmation in a danger-styled dialog. The
    /// selection is cleared before the reload, so LoadConfigurations has nothing left to re-resolve
    /// against the shortened list.
    /// </summary>
    async Task DeleteSelected()
    {
        if (_selected?.Identifier == null) return;
        var confirmed = await AlertService.ShowConfirm(L["Delete configuration?"],
            L["\"{0}\" will be deleted. Trained models and their results are kept.", _selected.Name],
            new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger });
        if (!confirmed) return;

        await TrainingService.DeleteConfiguration(_selected.Identifier);
        _selected = null;
        await LoadConfigurations();
        ResetAnalysis();
    }

    async Task SaveSelected()
    {
        if (_selected == null) return;
        // The saved object returned by the service replaces the selection. The list is then
        // fetched directly rather than through LoadConfigurations, so the fresh _selected is not
        // swapped for a list instance. The sidebar still shows the new values.
        _selected = await TrainingService.SaveConfiguration(_selected);
        _configurations = await TrainingService.GetConfigurations();
    }

    /// <summary>
    /// System categories are named through a localization key built by
    /// CategoryManager.SystemNameKey. Other categories show their stored Name.
    /// </summary>
    string CategoryDisplayName(CategoryDefinition category) =>
        category.IsSystem ? L[CategoryManager.SystemNameKey(category.Identifier)] : category.Name;

    /// <summary>
    /// Returns an empty string when the id matches no classification-label category, for example
    /// the empty id a new configuration gets when no label category exists.
    /// </summary>
    string LabelCategoryName(string categoryId) =>
        _labelCategories.FirstOrDefault(category => category.Identifier == categoryId)?.Name ?? "";

    /// <summary>
    /// Returns only non-archived instances of the category. It decides which filter rows appear and
    /// which instances can be added as chips.
    /// </summary>
    List<CategoryInstance> InstancesOf(string categoryId) =>
        _instances.Where(instance => instance.CategoryId == categoryId && !instance.IsArchived).ToList();

    CategoryInstance? Instance(string? instanceId) =>
        _instances.FirstOrDefault(instance => instance.Identifier == instanceId);

    /// <summary>
    /// Returns false when nothing is selected, so every source checkbox renders unchecked.
    /// </summary>
    bool IsSourceSelected(string sourceId) =>
        _selected?.ImageSourceIds.Contains(sourceId) ?? false;

    /// <summary>
    /// This is the single path for configuration edits. It mutates, then calls ResetAnalysis to
    /// cancel any running check and drop the summary and previews, then saves. With no selection it
    /// does nothing, and the mutation lambdas depend on that when they use _selected!.
    /// </summary>
    async Task Update(Action mutate)
    {
        if (_selected == null) return;
        mutate();
        ResetAnalysis();
        await SaveSelected();
    }

    /// <summary>
    /// Checking a source rebuilds the list by filtering OptionIds, so the stored order follows
    /// OptionIds rather than click order. Example: OptionIds [A, B, C] with [C] selected, then
    /// checking A, gives [A, C]. Ids not present in OptionIds are dropped by this rebuild.
    /// Unchecking removes the source and its recipe mapping. Checking a source that is already
    /// selected changes nothing, but still resets and saves.
    /// </summary>
    async Task ToggleSource(string sourceId, bool selected) =>
        await Update(() =>
        {
            if (selected && !_selected!.ImageSourceIds.Contains(sourceId))
            {
                // Keep the canonical option order regardless of click order.
                _selected.ImageSourceIds = AiImageSources.OptionIds
                    .Where(id => id == sourceId || _selected.ImageSourceIds.Contains(id))
                    .ToList();
            }
            else if (!selected)
            {
                _selected!.ImageSourceIds.Remove(sourceId);
                _selected.ImageSourceRecipeIds.Remove(sourceId);
            }
        });

    /// <summary>
    /// An empty string stands for "no recipe". It is the same value RecipeOptions uses for its
    /// first entry.
    /// </summary>
    string RecipeIdFor(string sourceId) =>
        _selected?.ImageSourceRecipeIds.GetValueOrDefault(sourceId) ?? "";

    /// <summary>
    /// A null or empty id shows "No preprocessing". An id not found among the loaded recipes shows
    /// "(deleted recipe)", which is also what appears before _recipes has loaded.
    /// </summary>
    string RecipeName(string? recipeId)
    {
        if (string.IsNullOrEmpty(recipeId)) return L["No preprocessing"];
        var recipe = _recipes.FirstOrDefault(candidate => candidate.Identifier == recipeId);
        return recipe?.Name ?? L["(deleted recipe)"];
    }

    List<string> RecipeOptions(string sourceId)
    {
        // The empty string comes first and represents "no preprocessing". After it come every
        // loaded recipe's identifier, so the menu lists all recipes for every source.
        var options = new List<string> { "" };
        options.AddRange(_recipes.Select(recipe => recipe.Identifier!));
        // A deleted recipe stays selectable (rendered as "(deleted recipe)")
        // until the user picks one of the existing options.
        var current = RecipeIdFor(sourceId);
        if (!string.IsNullOrEmpty(current) && !options.Contains(current))
            options.Add(current);
        return options;
    }

    /// <summary>
    /// An empty choice removes the source's entry instead of storing "". ImageSourceRecipeIds
    /// therefore only ever holds real recipe ids.
    /// </summary>
    async Task SetRecipe(string sourceId, string recipeId) =>
        await Update(() =>
        {
            if (string.IsNullOrEmpty(recipeId))
                _selected!.ImageSourceRecipeIds.Remove(sourceId);
            else
                _selected!.ImageSourceRecipeIds[sourceId] = recipeId;
        });

    /// <summary>
    /// Every mode other than Automatic gets the manual label. The menu offers only Automatic and
    /// Designated.
    /// </summary>
    string SplitModeLabel(TrainingSplitMode mode) => mode switch
    {
        TrainingSplitMode.Automatic => L["Automatic (random)"],
        _ => L["Manual (AI dataset category)"]
    };

    /// <summary>
    /// Accepts a whole number from 1 to 50 and stores it as a fraction. For example, 20 becomes
    /// 0.2. Any other input, including decimals, is ignored, with no save and no analysis reset.
    /// </summary>
    async Task SetValidationPercent(ChangeEventArgs args)
    {
        if (int.TryParse(args.Value?.ToString(), out var percent) && percent is >= 1 and <= 50)
            await Update(() => _selected!.ValidationFraction = percent / 100.0);
    }

    /// <summary>
    /// Only 1 to 1000 epochs are stored, the same bounds as the input's min and max attributes.
    /// Anything else is ignored.
    /// </summary>
    async Task SetEpochs(ChangeEventArgs args)
    {
        if (int.TryParse(args.Value?.ToString(), out var epochs) && epochs is >= 1 and <= 1000)
            await Update(() => _selected!.Hyperparameters.Epochs = epochs);
    }

    /// <summary>
    /// Only batch sizes from 1 to 256 are stored, the same bounds as the input's attributes.
    /// Anything else is ignored.
    /// </summary>
    async Task SetBatchSize(ChangeEventArgs args)
    {
        if (int.TryParse(args.Value?.ToString(), out var batchSize) && batchSize is >= 1 and <= 256)
            await Update(() => _selected!.Hyperparameters.BatchSize = batchSize);
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "0.01" is read the same way under any UI culture.
    /// This matches how the input's value is written out. The accepted range, greater than 0 and up
    /// to 0.5, is enforced here independently of the input's min and max attributes.
    /// </summary>
    async Task SetLearningRate(ChangeEventArgs args)
    {
        if (double.TryParse(args.Value?.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var learningRate)
            && learningRate > 0 && learningRate <= 0.5)
        {
            await Update(() => _selected!.Hyperparameters.LearningRate = learningRate);
        }
    }

    /// <summary>
    /// Returns the configuration's own chip list when the category has one. Otherwise it returns a
    /// new, detached empty list, and adding to that list would not change the configuration.
    /// </summary>
    List<string> FilterSelection(CategoryDefinition category) =>
        _selected?.CategoryFilters.GetValueOrDefault(category.Identifier) ?? new List<string>();

    /// <summary>
    /// Returns the category's non-archived instances that are not chips yet. This is the item list
    /// fed to that row's Combobox.
    /// </summary>
    List<CategoryInstance> AddableFilterInstances(CategoryDefinition category)
    {
        var selected = FilterSelection(category);
        return InstancesOf(category.Identifier).Where(instance => !selected.Contains(instance.Identifier)).ToList();
    }

    /// <summary>
    /// A null instance, or one without an Identifier, is ignored. The chip list is created on the
    /// first addition and stored under the category id, and an id already present is not added
    /// twice.
    /// </summary>
    async Task AddFilterInstance(CategoryDefinition category, CategoryInstance? instance)
    {
        if (instance?.Identifier == null) return;
        await Update(() =>
        {
            if (!_selected!.CategoryFilters.TryGetValue(category.Identifier, out var chips))
            {
                chips = new List<string>();
                _selected.CategoryFilters[category.Identifier] = chips;
            }
            if (!chips.Contains(instance.Identifier))
                chips.Add(instance.Identifier);
        });
    }

    /// <summary>
    /// When the last chip of a category is removed, the category key is removed too, so
    /// CategoryFilters never keeps an empty list.
    /// </summary>
    async Task RemoveFilterInstance(CategoryDefinition category, string instanceId) =>
        await Update(() =>
        {
            if (_selected!.CategoryFilters.TryGetValue(category.Identifier, out var chips))
            {
                chips.Remove(instanceId);
                if (chips.Count == 0)
                    _selected.CategoryFilters.Remove(category.Identifier);
            }
        });

    /// <summary>
    /// Cancels any running check and clears the summary and previews. _analyzing is left alone and
    /// reset by Analyze's finally block.
    /// </summary>
    void ResetAnalysis()
    {
        _analyzeCancellation?.Cancel();
        _summary = null;
        _previews.Clear();
    }

    /// <summary>
    /// Analysis needs a selection, a non-empty label category id and at least one image source.
    /// </summary>
    bool CanAnalyze => _selected != null
        && !string.IsNullOrEmpty(_selected.LabelCategoryId)
        && _selected.ImageSourceIds.Count > 0;

    /// <summary>
    /// The configuration is saved first, so the analysis runs on what is stored. Any earlier
    /// analysis is cancelled before a new token source is created. A cancellation is ignored
    /// silently, and any other error is shown in an alert. In both cases _summary keeps whatever
    /// value it had before. The EventCallback re-renders at the first await and again on
    /// completion, so the spinner icon shows while _analyzing is true.
    /// </summary>
    async Task Analyze()
    {
        if (_selected == null || !CanAnalyze) return;
        await SaveSelected();

        _analyzeCancellation?.Cancel();
        _analyzeCancellation = new CancellationTokenSource();
        var cancellation = _analyzeCancellation.Token;

        _analyzing = true;
        _previews.Clear();
        try
        {
            _summary = await TrainingService.AnalyzeData(_selected, cancellation);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await AlertService.ShowError(L["Analysis failed"], exception.Message);
        }
        finally
        {
            _analyzing = false;
        }
    }

    /// <summary>
    /// Does nothing without a selection or when the label is already cached. A failed load stores
    /// no entry, so clicking the button again retries.
    /// </summary>
    async Task LoadPreview(string label)
    {
        if (_selected == null || _previews.ContainsKey(label)) return;
        _loadingPreviewLabel = label;
        try
        {
            _previews[label] = await TrainingService.GetPreviewImages(_selected, label, PreviewImagesPerLabel);
        }
        catch (Exception exception)
        {
            await AlertService.ShowError(L["Preview failed"], exception.Message);
        }
        finally
        {
            _loadingPreviewLabel = null;
        }
    }

    /// <summary>
    /// Embeds the PNG bytes as a base64 data URL, so each img element's src carries the image data
    /// itself.
    /// </summary>
    static string ToDataUrl(byte[] png) => "data:image/png;base64," + Convert.ToBase64String(png);

    /// <summary>
    /// Rebuilt on every render from the current summary. Example: counts {ok: 60, crack: 8} have
    /// two labels, so there is no first warning. Here few = [crack], and 60 / 8 = 7.5 &gt; 5 adds
    /// an imbalance warning showing "7.5". The few-images and imbalance checks run only with at
    /// least two labels. The imbalance check is also skipped when the smallest count is 0, which
    /// avoids a division by zero.
    /// </summary>
    List<string> Warnings()
    {
        if (_summary == null || _selected == null) return new List<string>();
        var warnings = new List<string>();

        if (_summary.LabelCounts.Count < 2)
            warnings.Add(L["Training requires at least two labels with images."]);

        var few = _summary.LabelCounts.Where(pair => pair.Value < 10).Select(pair => pair.Key).ToList();
        if (few.Count > 0 && _summary.LabelCounts.Count >= 2)
            warnings.Add(L["Fewer than 10 images for: {0}. Expect poor results.", string.Join(", ", few)]);

        if (_summary.LabelCounts.Count >= 2)
        {
            var smallest = _summary.LabelCounts.Values.Min();
            var largest = _summary.LabelCounts.Values.Max();
            if (smallest > 0 && (double)largest / smallest > 5)
                warnings.Add(L["The labels are heavily unbalanced (largest has {0}x the images of the smallest).", (largest / (double)smallest).ToString("0.#")]);
        }

        // In Designated mode, a check that finds no validation images produces a warning.
        // Automatic mode never does, because its split comes from ValidationFraction.
        if (_selected.SplitMode == TrainingSplitMode.Designated && _summary.ValidationCount == 0)
            warnings.Add(L["No measurements are assigned to the validation set."]);

        return warnings;
    }

    /// <summary>
    /// Training additionally requires that no run is active and that the service reports support.
    /// The button also demands a non-null summary.
    /// </summary>
    bool CanTrain => CanAnalyze && !IsTraining && TrainingService.IsSupported;

    /// <summary>
    /// The configuration is saved before starting, and the old banner is cleared. Only exceptions
    /// thrown by the StartTraining call itself are alerted here. Later outcomes arrive through the
    /// completed and failed handlers registered in OnInitializedAsync.
    /// </summary>
    async Task StartTraining()
    {
        if (_selected == null || !CanTrain) return;
        await SaveSelected();
        _lastRecord = null;
        _lastError = null;
        try
        {
            await TrainingService.StartTraining(_selected);
        }
        catch (Exception exception)
        {
            await AlertService.ShowError(L["Training could not start"], exception.Message);
        }
    }

    string ProgressText()
    {
        var progress = Progress;
        // With no progress yet, the switch falls through to "Starting...". PreparingData shows
        // counts only when Total is positive. The Training phase appends the accuracy when it is
        // present, formatted with P0 as a whole percent, so 0.873 shows as about 87 percent.
        return progress?.Phase switch
        {
            TrainingPhase.PreparingData when progress.Total > 0 => L["Preparing data ({0}/{1})", progress.Current, progress.Total],
            TrainingPhase.PreparingData => L["Preparing data..."],
            TrainingPhase.Augmenting => L["Augmenting images ({0}/{1})", progress.Current, progress.Total],
            TrainingPhase.Bottleneck => L["Computing features (image {0})", progress.Current],
            TrainingPhase.Training => L["Epoch {0}/{1}", progress.Current, progress.Total]
                + (progress.Accuracy is float accuracy ? $" · {L["Accuracy"]} {accuracy:P0}" : ""),
            TrainingPhase.Evaluating => L["Evaluating..."],
            TrainingPhase.Saving => L["Saving model..."],
            TrainingPhase.Registering => L["Registering model..."],
            _ => L["Starting..."]
        };
    }

    double? ProgressFraction()
    {
        var progress = Progress;
        // Returns null when there is no progress or Total is 0 or less, and the banner then draws
        // an indeterminate bar. Example: Current 3 of Total 12 gives 0.25. Clamp keeps the value
        // between 0 and 1 even if Current overshoots Total.
        return progress is { Total: > 0 } ? Math.Clamp(progress.Current / (double)progress.Total, 0, 1) : null;
    }

    /// <summary>
    /// Cancels a pending analysis and detaches the four handlers. The null checks cover disposal
    /// before OnInitializedAsync has assigned them.
    /// </summary>
    public void Dispose()
    {
        _analyzeCancellation?.Cancel();
        if (_onStateChanged != null) TrainingService.OnTrainingStateChanged -= _onStateChanged;
        if (_onProgress != null) TrainingService.OnTrainingProgress -= _onProgress;
        if (_onCompleted != null) TrainingService.OnTrainingCompleted -= _onCompleted;
        if (_onFailed != null) TrainingService.OnTrainingFailed -= _onFailed;
    }

    /// <summary>
    /// The render tree is built by hand. Each frame has a constant sequence number, and Blazor's
    /// diff matches frames by these numbers. Loops reuse the same numbers on every pass and rely on
    /// SetKey to tell iterations apart. The Page component receives the toolbar and content as
    /// separate fragments, so their number ranges do not collide.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Page>(0);
        builder.AddComponentParameter(1, "Title", (string)L["AI Lab"]);
        builder.AddComponentParameter(2, "HasTransparentBackground", true);
        builder.AddComponentParameter(3, "ToolbarItems", (RenderFragment)RenderToolbar);
        builder.AddComponentParameter(4, "Content", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", "expert-toggle");
        builder.OpenElement(12, "span");
        builder.AddContent(13, L["Expert mode"]);
        builder.CloseElement();
        builder.AddMarkupContent(14, " ");
        builder.OpenComponent<Toggle>(15);
        builder.AddComponentParameter(16, "Checked", _expertMode);
        // The toggle only flips _expertMode, so showing or hiding the expert settings saves
        // nothing.
        builder.AddComponentParameter(17, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _expertMode = value));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<AiButton>(18);
        builder.AddComponentParameter(19, "Active", _aiAdvisorOpen);
        builder.AddComponentParameter(20, "Title", (string)L["Ask the AI assistant for training advice"]);
        builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create(this, () => _aiAdvisorOpen = !_aiAdvisorOpen));
        builder.CloseComponent();

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "nav icon");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddConfiguration));
        builder.AddAttribute(25, "title", (string)L["New training configuration"]);
        builder.OpenComponent<LucideIcon>(26);
        builder.AddComponentParameter(27, "Name", "plus");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// When the service reports no support, only an explanatory empty state is rendered and the
    /// method returns before the editor. When the advisor panel is open, it is placed above the lab
    /// layout.
    /// </summary>
    void RenderContent(RenderTreeBuilder builder)
    {
        if (!TrainingService.IsSupported)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "empty-state");
            builder.OpenComponent<LucideIcon>(32);
            builder.AddComponentParameter(33, "Name", "monitor-x");
            builder.CloseComponent();
            builder.OpenElement(34, "p");
            builder.AddContent(35, L["Training is not available"]);
            builder.CloseElement();
            builder.OpenElement(36, "span");
            builder.AddContent(37, L["Model training requires the TensorFlow backend and is only available on Windows."]);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (_aiAdvisorOpen)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "ai-advisor");
            builder.OpenComponent<AiAssistPanel>(40);
            // The prompt is passed as a method group, not a string, so the panel gets current text
            // each time it calls it.
            builder.AddComponentParameter(41, "SystemPrompt", (Func<string>)BuildTrainingAdvisorPrompt);
            builder.AddComponentParameter(42, "Placeholder", (string)L["Ask about labels, dataset size, class balance or training results…"]);
            builder.AddComponentParameter(43, "ShowApply", false);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "ai-lab");
        RenderSidebar(builder);

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "main");
        RenderBanner(builder);

        if (_selected == null)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "empty-state");
            builder.OpenComponent<LucideIcon>(50);
            builder.AddComponentParameter(51, "Name", "graduation-cap");
            builder.CloseComponent();
            builder.OpenElement(52, "p");
            builder.AddContent(53, L["No configuration selected"]);
            builder.CloseElement();
            builder.OpenElement(54, "span");
            builder.AddContent(55, L["A training configuration describes which labeled measurements a model learns from. It stays reusable: retrain it any time on the current data."]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            RenderEditor(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Buttons are keyed by configuration Identifier, so they keep their identity when reloading
    /// replaces or reorders the list. The trained time is converted to local time and shown in the
    /// culture's short "g" format.
    /// </summary>
    void RenderSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "sidebar");
        if (!_configurations.Any())
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "sidebar-empty");
            builder.AddContent(64, L["No training configurations yet"]);
            builder.CloseElement();
        }
        foreach (var configuration in _configurations)
        {
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "config " + (_selected?.Identifier == configuration.Identifier ? "selected" : ""));
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectConfiguration(configuration)));
            builder.SetKey(configuration.Identifier);
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "config-name");
            builder.AddContent(70, configuration.Name);
            builder.CloseElement();
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "config-info");
            builder.AddContent(73, configuration.LastTrainedAt is DateTime trainedAt
                ? L["Trained {0}", trainedAt.ToLocalTime().ToString("g")]
                : L["Not trained yet"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Only one banner shows, in order of priority: training in progress, then a completed record,
    /// then an error. While a run is active, an older record or error stays stored but hidden.
    /// </summary>
    void RenderBanner(RenderTreeBuilder builder)
    {
        if (IsTraining)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "banner training");
            builder.OpenComponent<LucideIcon>(82);
            builder.AddComponentParameter(83, "Name", "loader-circle");
            builder.AddComponentParameter(84, "Class", "spin");
            builder.CloseComponent();
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "banner-body");
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "banner-title");
            builder.AddContent(89, L["Training..."]);
            builder.CloseElement();
            builder.OpenElement(90, "span");
            builder.AddAttribute(91, "class", "banner-text");
            builder.AddContent(92, ProgressText());
            builder.CloseElement();
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "progress-track");
            if (ProgressFraction() is double fraction)
            {
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "progress-fill");
                // The width is formatted with the invariant culture so CSS always gets a dot
                // decimal. For example, 0.25 becomes "width: 25%".
                builder.AddAttribute(97, "style", "width: " + (fraction * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(98, "<div class=\"progress-fill indeterminate\"></div>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(99, "button");
            // Cancel only asks the service to stop. The banner changes when the service later
            // raises its state and failure events.
            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { TrainingService.CancelTraining(); }));
            builder.AddContent(101, L["Cancel"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_lastRecord is { } record)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "banner success");
            builder.OpenComponent<LucideIcon>(104);
            builder.AddComponentParameter(105, "Name", "circle-check");
            builder.CloseComponent();
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "banner-body");
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "banner-title");
            builder.AddContent(110, L["Training completed"]);
            builder.CloseElement();
            builder.OpenElement(111, "span");
            builder.AddAttribute(112, "class", "banner-text");
            /// <summary>
            /// Accuracy is shown with one decimal as a percentage (P1), log-loss with up to three
            /// decimals, and the duration as hh:mm:ss.
            /// </summary>
            builder.AddContent(113, L["Accuracy {0} · Log-loss {1} · {2} training / {3} validation images · {4}",
                record.MicroAccuracy.ToString("P1"), record.LogLoss.ToString("0.###"),
                record.TrainingImageCount, record.ValidationImageCount, record.Duration.ToString(@"hh\:mm\:ss")]);
            builder.CloseElement();
            builder.OpenElement(114, "span");
            builder.AddAttribute(115, "class", "banner-text");
            builder.AddContent(116, L["The model was registered and can be activated per table in the model manager."]);
            builder.CloseElement();
            /// <summary>
            /// The confusion matrix is printed as preformatted text inside a collapsible details
            /// element, and only when the record has one.
            /// </summary>
            if (!string.IsNullOrEmpty(record.ConfusionMatrix))
            {
                builder.OpenElement(117, "details");
                builder.AddAttribute(118, "class", "confusion");
                builder.OpenElement(119, "summary");
                builder.AddContent(120, L["Confusion matrix"]);
                builder.CloseElement();
                builder.OpenElement(121, "pre");
                builder.AddContent(122, record.ConfusionMatrix);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_lastError is { } error)
        {
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "banner error");
            builder.OpenComponent<LucideIcon>(125);
            builder.AddComponentParameter(126, "Name", "circle-alert");
            builder.CloseComponent();
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "banner-body");
            builder.OpenElement(129, "span");
            builder.AddAttribute(130, "class", "banner-title");
            builder.AddContent(131, L["Training failed"]);
            builder.CloseElement();
            builder.OpenElement(132, "span");
            builder.AddAttribute(133, "class", "banner-text");
            builder.AddContent(134, error);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Called only when _selected is non-null, which RenderContent checks. Most inputs are disabled
    /// while training runs, so edits cannot change the configuration during a run.
    /// </summary>
    void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "editor");

        builder.OpenElement(202, "label");
        builder.AddAttribute(203, "class", "field");
        builder.OpenElement(204, "span");
        builder.AddContent(205, L["Name"]);
        builder.CloseElement();
        builder.OpenElement(206, "input");
        builder.AddAttribute(207, "type", "text");
        builder.AddAttribute(208, "value", _selected!.Name);
        builder.AddAttribute(209, "disabled", IsTraining);
        // The name is trimmed. A null value keeps the previous name, while an empty string after
        // trimming is stored as is.
        builder.AddAttribute(210, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Update(() => _selected!.Name = e.Value?.ToString()?.Trim() ?? _selected.Name)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "class", "field");
        builder.OpenElement(213, "span");
        builder.AddContent(214, L["Classes (classification label)"]);
        builder.CloseElement();
        if (!_labelCategories.Any())
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "inline-hint");
            builder.AddContent(217, L["No classification labels yet - create one in the category manager and label your measurements."]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "menu-holder");
            builder.OpenComponent<OptionMenu<string>>(220);
            // The menu items are category identifiers. Both templates turn them into names through
            // LabelCategoryName, and an empty value shows "Select...".
            builder.AddComponentParameter(221, "Items", _labelCategories.Select(category => category.Identifier).ToList());
            builder.AddComponentParameter(222, "Value", _selected.LabelCategoryId);
            builder.AddComponentParameter(223, "ValueChanged", EventCallback.Factory.Create<string>(this,
                value => Update(() => _selected!.LabelCategoryId = value)));
            builder.AddComponentParameter(224, "ItemTemplate", (RenderFragment<string>)(context => item => item.AddContent(0, LabelCategoryName(context))));
            builder.AddComponentParameter(225, "SelectedTemplate", (RenderFragment<string>)(context => item =>
                item.AddContent(0, string.IsNullOrEmpty(context) ? L["Select..."] : LabelCategoryName(context))));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "field");
        builder.OpenElement(228, "span");
        builder.AddContent(229, L["Image sources"]);
        builder.CloseElement();
        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "inline-hint");
        builder.AddContent(232, L["More than one source trains on a combined image (parts side by side, identical at prediction time)."]);
        builder.CloseElement();
        builder.OpenElement(233, "div");
        builder.AddAttribute(234, "class", "source-grid");
        foreach (var (id, labelKey) in AiImageSources.Options)
        {
            builder.OpenElement(235, "label");
            builder.AddAttribute(236, "class", "checkbox-row");
            builder.SetKey(id);
            builder.OpenElement(237, "input");
            builder.AddAttribute(238, "type", "checkbox");
            builder.AddAttribute(239, "checked", IsSourceSelected(id));
            builder.AddAttribute(240, "disabled", IsTraining);
            // The checkbox's change value arrives as a bool, so e.Value is true reads the new
            // checked state.
            builder.AddAttribute(241, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => ToggleSource(id, e.Value is true)));
            builder.CloseElement();
            builder.OpenElement(242, "span");
            builder.AddContent(243, L[labelKey]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The recipe section appears only when recipes exist and at least one source is selected.
        // It has one row per selected source, in stored order.
        if (_recipes.Count > 0 && _selected.ImageSourceIds.Count > 0)
        {
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "field");
            builder.OpenElement(246, "span");
            builder.AddContent(247, L["Image Lab preprocessing (optional)"]);
            builder.CloseElement();
            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "inline-hint");
            builder.AddContent(250, L["The recipe transforms its source before training; predictions apply the same frozen steps."]);
            builder.CloseElement();
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "recipe-rows");
            foreach (var sourceId in _selected.ImageSourceIds)
            {
                builder.OpenElement(253, "div");
                builder.AddAttribute(254, "class", "recipe-row");
                builder.SetKey(sourceId);
                builder.OpenElement(255, "span");
                builder.AddAttribute(256, "class", "recipe-source");
                builder.AddContent(257, AiImageSources.Label(sourceId, key => L[key]));
                builder.CloseElement();
                builder.OpenElement(258, "div");
                builder.AddAttribute(259, "class", "menu-holder");
                builder.OpenComponent<OptionMenu<string>>(260);
                builder.AddComponentParameter(261, "Items", RecipeOptions(sourceId));
                builder.AddComponentParameter(262, "Value", RecipeIdFor(sourceId));
                builder.AddComponentParameter(263, "Disabled", IsTraining);
                builder.AddComponentParameter(264, "ValueChanged", EventCallback.Factory.Create<string>(this,
                    value => SetRecipe(sourceId, value)));
                builder.AddComponentParameter(265, "ItemTemplate", (RenderFragment<string>)(context => item => item.AddContent(0, RecipeName(context))));
                // A null menu value is mapped to the empty string, so RecipeName shows "No
                // preprocessing".
                builder.AddComponentParameter(266, "SelectedTemplate", (RenderFragment<string>)(context => item => item.AddContent(0, RecipeName(context ?? ""))));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(267, "div");
        builder.AddAttribute(268, "class", "field");
        builder.OpenElement(269, "span");
        builder.AddContent(270, L["Filter (optional)"]);
        builder.CloseElement();
        builder.OpenElement(271, "div");
        builder.AddAttribute(272, "class", "inline-hint");
        builder.AddContent(273, L["Only measurements matching every category row are used; several instances of one category count as either-or."]);
        builder.CloseElement();
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "filter-rows");
        // A filter row is rendered only for Standard categories that have at least one
        // non-archived instance.
        foreach (var category in _filterCategories.Where(candidate => InstancesOf(candidate.Identifier).Any()))
        {
            var chips = FilterSelection(category);
            builder.OpenElement(276, "div");
            builder.AddAttribute(277, "class", "filter-row");
            builder.SetKey(category.Identifier);
            builder.OpenElement(278, "span");
            builder.AddAttribute(279, "class", "filter-label");
            builder.OpenElement(280, "span");
            builder.AddAttribute(281, "class", "category-icon");
            builder.AddAttribute(282, "style", "color: " + category.Color);
            builder.OpenComponent<LucideIcon>(283);
            builder.AddComponentParameter(284, "Name", category.Icon);
            builder.AddComponentParameter(285, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(286, " ");
            builder.AddContent(287, CategoryDisplayName(category));
            builder.CloseElement();
            builder.OpenElement(288, "div");
            builder.AddAttribute(289, "class", "filter-chips");
            foreach (var instanceId in chips)
            {
                builder.OpenElement(290, "button");
                builder.AddAttribute(291, "class", "chip");
                builder.AddAttribute(292, "title", (string)L["Remove"]);
                builder.AddAttribute(293, "disabled", IsTraining);
                builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => RemoveFilterInstance(category, instanceId)));
                // A chip whose instance cannot be found in _instances shows the raw id instead of
                // a name.
                builder.AddContent(295, Instance(instanceId)?.Name ?? instanceId);
                builder.AddMarkupContent(296, " ");
                builder.OpenComponent<LucideIcon>(297);
                builder.AddComponentParameter(298, "Name", "x");
                builder.AddComponentParameter(299, "Size", 12);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "filter-add");
            // The key includes the chip count, so every add or remove changes it. Blazor then
            // replaces the Combobox with a new instance and resets its typed text. Value is always
            // null, so the box acts only as a picker.
            builder.SetKey($"{category.Identifier}-{chips.Count}");
            builder.OpenComponent<Combobox<CategoryInstance>>(302);
            builder.AddComponentParameter(303, "Items", AddableFilterInstances(category));
            builder.AddComponentParameter(304, "TextSelector", (Func<CategoryInstance, string>)(instance => instance.Name));
            builder.AddComponentParameter(305, "Value", null);
            builder.AddComponentParameter(306, "ValueChanged", EventCallback.Factory.Create<CategoryInstance>(this,
                instance => AddFilterInstance(category, instance)));
            builder.AddComponentParameter(307, "KeySelector", (Func<CategoryInstance, object?>)(instance => instance?.Identifier));
            builder.AddComponentParameter(308, "Placeholder", (string)L["Add..."]);
            builder.AddComponentParameter(309, "Class", "filter-combobox");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(310, "div");
        builder.AddAttribute(311, "class", "field");
        builder.OpenElement(312, "span");
        builder.AddContent(313, L["Dataset split"]);
        builder.CloseElement();
        builder.OpenElement(314, "div");
        builder.AddAttribute(315, "class", "menu-holder");
        builder.OpenComponent<OptionMenu<TrainingSplitMode>>(316);
        builder.AddComponentParameter(317, "Items", new List<TrainingSplitMode> { TrainingSplitMode.Automatic, TrainingSplitMode.Designated });
        builder.AddComponentParameter(318, "Value", _selected.SplitMode);
        builder.AddComponentParameter(319, "ValueChanged", EventCallback.Factory.Create<TrainingSplitMode>(this,
            value => Update(() => _selected!.SplitMode = value)));
        builder.AddComponentParameter(320, "ItemTemplate", (RenderFragment<TrainingSplitMode>)(context => item => item.AddContent(0, SplitModeLabel(context))));
        builder.AddComponentParameter(321, "SelectedTemplate", (RenderFragment<TrainingSplitMode>)(context => item => item.AddContent(0, SplitModeLabel(context))));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(322, "div");
        builder.AddAttribute(323, "class", "inline-hint");
        // The hint text follows the split mode, since each mode uses the AI-dataset category
        // differently.
        builder.AddContent(324, _selected.SplitMode == TrainingSplitMode.Automatic
            ? L["Random split; measurements marked \"Test\" in the AI dataset category never enter training."]
            : L["Only measurements assigned to \"Training\" or \"Validation\" in the AI dataset category are used."]);
        builder.CloseElement();
        builder.CloseElement();

        if (_expertMode)
            RenderExpertSettings(builder);

        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "class", "actions");
        builder.OpenElement(332, "button");
        builder.AddAttribute(333, "class", "danger");
        builder.AddAttribute(334, "disabled", IsTraining);
        builder.AddAttribute(335, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSelected));
        builder.AddContent(336, L["Delete"]);
        builder.CloseElement();
        builder.OpenComponent<Spacer>(337);
        builder.CloseComponent();
        builder.OpenElement(338, "button");
        // Check data is disabled during an analysis or a training run, or when CanAnalyze is
        // false.
        builder.AddAttribute(339, "disabled", !CanAnalyze || _analyzing || IsTraining);
        builder.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Analyze));
        builder.OpenComponent<LucideIcon>(341);
        builder.AddComponentParameter(342, "Name", _analyzing ? "loader-circle" : "scan-search");
        builder.AddComponentParameter(343, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(344, " ");
        builder.AddContent(345, L["Check data"]);
        builder.CloseElement();
        builder.OpenElement(346, "button");
        builder.AddAttribute(347, "class", "primary");
        // Train needs a current summary. Every edit clears the summary through Update, so any
        // change requires a new data check before training.
        builder.AddAttribute(348, "disabled", !CanTrain || _summary == null);
        builder.AddAttribute(349, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartTraining));
        builder.AddAttribute(350, "title", _summary == null ? L["Check the data first"] : "");
        builder.OpenComponent<LucideIcon>(351);
        builder.AddComponentParameter(352, "Name", "graduation-cap");
        builder.AddComponentParameter(353, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(354, " ");
        builder.AddContent(355, L["Train model"]);
        builder.CloseElement();
        builder.CloseElement();

        if (_summary is { } summary)
            RenderSummary(builder, summary);

        builder.CloseElement();
    }

    /// <summary>
    /// The validation share is offered only in Automatic mode and is shown as a rounded percent, so
    /// 0.2 appears as 20. Each augmentation checkbox is drawn by RenderCheckboxRow with its own
    /// region sequence number.
    /// </summary>
    void RenderExpertSettings(RenderTreeBuilder builder)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "expert");

        if (_selected!.SplitMode == TrainingSplitMode.Automatic)
        {
            builder.OpenElement(402, "label");
            builder.AddAttribute(403, "class", "field small");
            builder.OpenElement(404, "span");
            builder.AddContent(405, L["Validation share (%)"]);
            builder.CloseElement();
            builder.OpenElement(406, "input");
            builder.AddAttribute(407, "type", "number");
            builder.AddAttribute(408, "min", "1");
            builder.AddAttribute(409, "max", "50");
            builder.AddAttribute(410, "value", (int)Math.Round(_selected.ValidationFraction * 100));
            builder.AddAttribute(411, "disabled", IsTraining);
            builder.AddAttribute(412, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetValidationPercent));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(413, "div");
        builder.AddAttribute(414, "class", "field");
        builder.OpenElement(415, "span");
        builder.AddContent(416, L["Augmentation"]);
        builder.CloseElement();
        builder.OpenElement(417, "div");
        builder.AddAttribute(418, "class", "source-grid");
        RenderCheckboxRow(builder, 419, _selected.Augmentation.RotationAndFlip, value => _selected!.Augmentation.RotationAndFlip = value, L["Rotation & flip"]);
        RenderCheckboxRow(builder, 420, _selected.Augmentation.Contrast, value => _selected!.Augmentation.Contrast = value, L["Contrast"]);
        RenderCheckboxRow(builder, 421, _selected.Augmentation.Brightness, value => _selected!.Augmentation.Brightness = value, L["Brightness"]);
        RenderCheckboxRow(builder, 422, _selected.Augmentation.NoiseLow, value => _selected!.Augmentation.NoiseLow = value, L["Noise (low)"]);
        RenderCheckboxRow(builder, 423, _selected.Augmentation.NoiseMedium, value => _selected!.Augmentation.NoiseMedium = value, L["Noise (medium)"]);
        RenderCheckboxRow(builder, 424, _selected.Augmentation.NoiseHigh, value => _selected!.Augmentation.NoiseHigh = value, L["Noise (high)"]);
        RenderCheckboxRow(builder, 425, _selected.Augmentation.Combine, value => _selected!.Augmentation.Combine = value, L["Combine variations"]);
        builder.CloseElement();
        builder.OpenElement(426, "div");
        builder.AddAttribute(427, "class", "inline-hint");
        builder.AddContent(428, L["Brightness and contrast variations are questionable for heightmap sources: their grey values encode normalized heights."]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(429, "div");
        builder.AddAttribute(430, "class", "field");
        builder.OpenElement(431, "span");
        builder.AddContent(432, L["Hyperparameters"]);
        builder.CloseElement();
        builder.OpenElement(433, "div");
        builder.AddAttribute(434, "class", "hyper-grid");

        builder.OpenElement(435, "label");
        builder.AddAttribute(436, "class", "field small");
        builder.OpenElement(437, "span");
        builder.AddContent(438, L["Architecture"]);
        builder.CloseElement();
        builder.OpenElement(439, "div");
        builder.AddAttribute(440, "class", "menu-holder");
        builder.OpenComponent<OptionMenu<string>>(441);
        // Architecture choices come from TrainingHyperparameters.Architectures, and both templates
        // display the raw string.
        builder.AddComponentParameter(442, "Items", TrainingHyperparameters.Architectures.ToList());
        builder.AddComponentParameter(443, "Value", _selected.Hyperparameters.Architecture);
        builder.AddComponentParameter(444, "ValueChanged", EventCallback.Factory.Create<string>(this,
            value => Update(() => _selected!.Hyperparameters.Architecture = value)));
        builder.AddComponentParameter(445, "ItemTemplate", (RenderFragment<string>)(context => item => item.AddContent(0, context)));
        builder.AddComponentParameter(446, "SelectedTemplate", (RenderFragment<string>)(context => item => item.AddContent(0, context)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(447, "label");
        builder.AddAttribute(448, "class", "field small");
        builder.OpenElement(449, "span");
        builder.AddContent(450, L["Epochs"]);
        builder.CloseElement();
        builder.OpenElement(451, "input");
        builder.AddAttribute(452, "type", "number");
        builder.AddAttribute(453, "min", "1");
        builder.AddAttribute(454, "max", "1000");
        builder.AddAttribute(455, "value", _selected.Hyperparameters.Epochs);
        builder.AddAttribute(456, "disabled", IsTraining);
        builder.AddAttribute(457, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetEpochs));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(458, "label");
        builder.AddAttribute(459, "class", "field small");
        builder.OpenElement(460, "span");
        builder.AddContent(461, L["Batch size"]);
        builder.CloseElement();
        builder.OpenElement(462, "input");
        builder.AddAttribute(463, "type", "number");
        builder.AddAttribute(464, "min", "1");
        builder.AddAttribute(465, "max", "256");
        builder.AddAttribute(466, "value", _selected.Hyperparameters.BatchSize);
        builder.AddAttribute(467, "disabled", IsTraining);
        builder.AddAttribute(468, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetBatchSize));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(469, "label");
        builder.AddAttribute(470, "class", "field small");
        builder.OpenElement(471, "span");
        builder.AddContent(472, L["Learning rate"]);
        builder.CloseElement();
        builder.OpenElement(473, "input");
        builder.AddAttribute(474, "type", "number");
        // These min, max and step attributes only guide the browser. SetLearningRate applies its
        // own accepted range.
        builder.AddAttribute(475, "min", "0.001");
        builder.AddAttribute(476, "max", "0.1");
        builder.AddAttribute(477, "step", "0.001");
        builder.AddAttribute(478, "value", _selected.Hyperparameters.LearningRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
        builder.AddAttribute(479, "disabled", IsTraining);
        builder.AddAttribute(480, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetLearningRate));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion starts a separate sequence space, so every call can reuse the numbers 0 to 8
    /// inside it. The apply action runs inside Update, so each tick is saved and clears the data
    /// check.
    /// </summary>
    void RenderCheckboxRow(RenderTreeBuilder builder, int sequence, bool isChecked, Action<bool> apply, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "checkbox-row");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", isChecked);
        builder.AddAttribute(5, "disabled", IsTraining);
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Update(() => apply(e.Value is true))));
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddContent(8, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The header always shows the training and validation counts. The test, without-image and
    /// unassigned counts are added only when they are positive.
    /// </summary>
    void RenderSummary(RenderTreeBuilder builder, TrainingDataSummary summary)
    {
        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "summary");
        builder.OpenElement(502, "div");
        builder.AddAttribute(503, "class", "summary-header");
        builder.OpenElement(504, "span");
        builder.AddAttribute(505, "class", "summary-title");
        builder.AddContent(506, L["Data"]);
        builder.CloseElement();
        builder.OpenElement(507, "span");
        builder.AddAttribute(508, "class", "summary-counts");
        builder.AddContent(509, L["{0} training / {1} validation images", summary.TrainingCount, summary.ValidationCount]);
        if (summary.ExcludedTestCount > 0)
        {
            builder.AddMarkupContent(510, " · ");
            builder.AddContent(511, L["{0} test (protected)", summary.ExcludedTestCount]);
        }
        if (summary.SkippedWithoutImage > 0)
        {
            builder.AddMarkupContent(512, " · ");
            builder.AddContent(513, L["{0} without image", summary.SkippedWithoutImage]);
        }
        if (summary.SkippedUnassigned > 0)
        {
            builder.AddMarkupContent(514, " · ");
            builder.AddContent(515, L["{0} unassigned", summary.SkippedUnassigned]);
        }
        builder.CloseElement();
        builder.CloseElement();

        foreach (var warning in Warnings())
        {
            builder.OpenElement(516, "div");
            builder.AddAttribute(517, "class", "warning");
            builder.OpenComponent<LucideIcon>(518);
            builder.AddComponentParameter(519, "Name", "triangle-alert");
            builder.AddComponentParameter(520, "Size", 14);
            builder.CloseComponent();
            builder.OpenElement(521, "span");
            builder.AddContent(522, warning);
            builder.CloseElement();
            builder.CloseElement();
        }

        // An empty LabelCounts defaults the maximum to 1, so the width division cannot divide by
        // zero. Bars are scaled to the largest label. For example, {ok: 60, crack: 8} gives widths
        // 100% and 13.3%.
        var largest = summary.LabelCounts.Values.DefaultIfEmpty(1).Max();
        // Rows are ordered by label name ignoring case, so the order does not depend on the
        // dictionary's internal order.
        foreach (var (label, count) in summary.LabelCounts.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            builder.OpenElement(523, "div");
            builder.AddAttribute(524, "class", "label-row");
            builder.SetKey(label);
            builder.OpenElement(525, "span");
            builder.AddAttribute(526, "class", "label-name");
            builder.AddContent(527, label);
            builder.CloseElement();
            builder.OpenElement(528, "div");
            builder.AddAttribute(529, "class", "label-bar");
            builder.OpenElement(530, "div");
            builder.AddAttribute(531, "class", "label-fill");
            builder.AddAttribute(532, "style", "width: " + (count * 100.0 / largest).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(533, "span");
            builder.AddAttribute(534, "class", "label-count");
            builder.AddContent(535, count);
            builder.CloseElement();
            builder.OpenElement(536, "button");
            builder.AddAttribute(537, "class", "icon small");
            builder.AddAttribute(538, "title", (string)L["Preview images"]);
            // All preview buttons are disabled while any preview is loading. Only the loading
            // label's icon switches to the spinner.
            builder.AddAttribute(539, "disabled", _loadingPreviewLabel != null);
            builder.AddAttribute(540, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadPreview(label)));
            builder.OpenComponent<LucideIcon>(541);
            builder.AddComponentParameter(542, "Size", 18);
            builder.AddComponentParameter(543, "Name", _loadingPreviewLabel == label ? "loader-circle" : "image");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Previews appear under their label row once cached. A cached empty list shows a hint
            // instead of images.
            if (_previews.TryGetValue(label, out var images))
            {
                builder.OpenElement(544, "div");
                builder.AddAttribute(545, "class", "preview-grid");
                foreach (var image in images)
                {
                    builder.OpenElement(546, "img");
                    builder.AddAttribute(547, "src", ToDataUrl(image.Png));
                    builder.AddAttribute(548, "alt", label);
                    builder.AddAttribute(549, "title", image.MeasurementId);
                    // Images are keyed by MeasurementId so Blazor keeps each img element matched
                    // to its measurement across re-renders.
                    builder.SetKey(image.MeasurementId);
                    builder.CloseElement();
                }
                if (!images.Any())
                {
                    builder.OpenElement(550, "span");
                    builder.AddAttribute(551, "class", "inline-hint");
                    builder.AddContent(552, L["No images could be rendered."]);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// These overrides give the base window's Width and Height the initial values 1080 and 780.
    /// </summary>
    public override int Width { get; set; } = 1080;
    public override int Height { get; set; } = 780;
}
