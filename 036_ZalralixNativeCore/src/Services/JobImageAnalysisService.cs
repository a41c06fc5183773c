using Zalralix.ImageLab;
using Zalralix.Services;
using Zalralix.Services.ImageLab;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.SeltaVex.Logger;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// The desktop's analyser for the image part of a job. An Image Lab
/// recipe runs first; if the step also names an AI model, that model then
/// classifies what the recipe left. The metrics of either become values of
/// the <see cref="JobImageAnalysisResult"/>, together with the image the
/// recipe produced.
/// </summary>
public sealed class JobImageAnalysisService(
    IDbProvider dbProvider,
    IImageRecipeService recipes,
    IPredictionService predictions,
    ImageLabStepRegistry registry,
    ImageLabPipelineRunner runner,
    ImageRecipePreprocessor preprocessor,
    ModelInferenceService inference,
    IMeasurementService measurements) : IJobImageAnalysisService
{
    private IDbProvider _db = dbProvider;

    private IImageRecipeService _recipes = recipes;

    private IPredictionService _predictions = predictions;

    private ImageLabStepRegistry _registry = registry;

    private ImageLabPipelineRunner _runner = runner;

    private ImageRecipePreprocessor _preprocessor = preprocessor;

    private ModelInferenceService _inference = inference;

    private IMeasurementService _measurements = measurements;

    /// <inheritdoc />
    public bool IsAvailable => ImageLabSupport.IsSupported;

    /// <inheritdoc />
    public async Task<IReadOnlyList<JobAnalysisChoice>> GetRecipes()
    {
        // Recipes without an identifier cannot be chosen later, so they are dropped; the "$layers"
        // entry is not counted as a step.
        return (await _recipes.GetRecipes())
            .Where(recipe => recipe.Identifier is not null)
            .OrderBy(recipe => recipe.Name)
            .Select(recipe => new JobAnalysisChoice(
                recipe.Identifier!,
                recipe.Name,
                $"{recipe.Steps.Count(step => step.TypeId != "$layers")} steps"))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<JobAnalysisChoice>> GetAiModels()
    {
        var models = await _predictions.GetAllModels();
        return models
            .Where(model => model.Identifier is not null)
            .OrderBy(model => model.Name)
            .Select(model => new JobAnalysisChoice(
                model.Identifier!,
                model.Name,
                string.Join(", ", model.Labels.Take(6))))
            .ToList();
    }

    /// <summary>
    /// The metric identities a recipe or an AI model is known to produce.
    /// A recipe's metrics are those its last run in this process produced;
    /// a model's are its class, confidence and, for numeric labels, score.
    /// </summary>
    public async Task<IReadOnlyList<JobAnalysisMetric>> KnownMetrics(string? recipeId, string? aiModelId)
    {
        var metrics = new List<JobAnalysisMetric>();

        // Recipe metrics are known only after a run in this process; before that, or after a
        // restart, none are listed.
        if (!string.IsNullOrEmpty(recipeId) && SeenMetrics.TryGetValue(recipeId, out var seen))
        {
            metrics.AddRange(seen);
        }

        // An unknown model identifier adds nothing rather than failing.
        if (!string.IsNullOrEmpty(aiModelId) && await _predictions.GetModel(aiModelId) is { } model)
        {
            metrics.Add(new JobAnalysisMetric("ai.label", $"{model.Name}: class", ""));
            metrics.Add(new JobAnalysisMetric("ai.confidence", $"{model.Name}: confidence", "%"));
            if (model.HasNumericLabels)
            {
                metrics.Add(new JobAnalysisMetric("ai.score", $"{model.Name}: score", ""));
            }
        }

        return metrics;
    }

    /// <inheritdoc />
    public async Task<JobImageAnalysisResult> Analyse(
        byte[] image,
        string? recipeId,
        string? aiModelId,
        CancellationToken cancellationToken = default)
    {
        var result = new JobImageAnalysisResult();
        var watch = Stopwatch.StartNew();

        try
        {
            if (!IsAvailable)
            {
                result.Error = "Image analysis needs the Windows desktop app.";
                return result;
            }

            // Without a recipe, the AI model sees the original photo bytes.
            var current = image;

            if (!string.IsNullOrEmpty(recipeId))
            {
                // Looked up among all recipes, so a deleted recipe is reported instead of
                // throwing.
                var recipe = (await _recipes.GetRecipes()).FirstOrDefault(candidate => candidate.Identifier == recipeId);

                if (recipe is null)
                {
                    result.Error = "The Image Lab recipe of this step no longer exists.";
                    return result;
                }

                var loaded = ImageLabRecipeCodec.Load(recipe, _registry);

                // Any step type missing from the registry stops the analysis before decoding,
                // since the recipe could not run as saved.
                if (loaded.UnknownTypeIds.Count > 0)
                {
                    result.Error = "The recipe uses steps that are not installed: " + string.Join(", ", loaded.UnknownTypeIds);
                    return result;
                }

                // Decoding a large photo is real work; keep it off the
                // calling thread.
                var stack = await Task.Run(() => ImageLabImageLoader.LoadBytes(image, "Job photo"), cancellationToken);

                var run = await _runner.Run(stack, loaded.Steps, cancellationToken);

                var values = new List<JobAnalysisMetric>();

                // Every stage is still read after an error so its warnings and metrics reach the
                // result; a later error overwrites an earlier one.
                foreach (var stage in run.Stages)
                {
                    if (stage.Error is not null)
                    {
                        result.Error = $"{stage.StepName}: {stage.Error}";
                    }

                    result.Warnings.AddRange(stage.Warnings);

                    foreach (var metric in stage.Metrics)
                    {
                        var variable = "lab." + metric.Id;

                        // NaN and infinite values are left out of the variables, but the metric
                        // itself is still listed.
                        if (double.IsFinite(metric.Value))
                        {
                            result.Values[variable] = metric.Value;
                        }

                        // When two stages report the same identity, only the last one is kept, and
                        // it moves to the end of the list.
                        values.RemoveAll(existing => existing.Id == variable);
                        values.Add(new JobAnalysisMetric(variable, metric.Label, metric.Unit));
                    }
                }

                result.Metrics.AddRange(values);
                // Recorded even when a stage failed, so KnownMetrics reflects the latest run.
                SeenMetrics[recipeId] = values;

                // A failed recipe skips the AI model, and the result then carries no processed
                // image.
                if (result.Error is not null)
                {
                    return result;
                }

                // The recipe's layers are applied to the final stack; that is
                // the image the result carries and the AI model sees.
                var displayed = loaded.Layers.Apply(run.FinalStack);

                var rgba = LayerImaging.ToRgba(LayerImaging.Result(displayed));

                result.ResultImage = LayerImaging.EncodeRgba(rgba, displayed.Width, displayed.Height);
                // The AI model is given the encoded recipe output, not the original photo.
                current = result.ResultImage;
            }

            if (!string.IsNullOrEmpty(aiModelId))
            {
                await Classify(current, recipeId, aiModelId, result, cancellationToken);
            }

            // Checked last, so a step that names neither gets no other error first.
            if (string.IsNullOrEmpty(recipeId) && string.IsNullOrEmpty(aiModelId))
            {
                result.Error = "The step names neither an Image Lab recipe nor an AI model.";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming a result error; Duration
            // is still set.
            throw;
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Job image analysis failed");
            // Any other failure is logged and returned as the result's error instead of being
            // thrown.
            result.Error = ex.Message;
        }
        finally
        {
            result.Duration = watch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// Runs the step's AI model over the recipe's output. Without a recipe of
    /// the step's own, the steps of the first source recipe recorded with the
    /// model are replayed first, so the model sees the image as it did in
    /// training.
    /// </summary>
    private async Task Classify(byte[] input, string? recipeId, string aiModelId, JobImageAnalysisResult result, CancellationToken cancellationToken)
    {
        var model = await _predictions.GetModel(aiModelId);

        if (model is null)
        {
            result.Error = "The AI model of this step no longer exists.";
            return;
        }

        // Only a recorded source recipe with steps costs a decode here.
        if (string.IsNullOrEmpty(recipeId) && model.SourceRecipes.FirstOrDefault() is { Steps.Count: > 0 } source)
        {
            var compiled = _preprocessor.Compile(source.RecipeName, source.Steps);
            // This decode runs on the calling thread, unlike the one in Analyse.
            var loaded = ImageLabImageLoader.LoadBytes(input, "Job photo");
            var run = await _runner.Run(loaded, compiled.Steps, cancellationToken);

            // The first failing stage aborts classification, and the model is not run on a partial
            // image.
            if (run.Stages.FirstOrDefault(stage => stage.Error is not null) is { } failed)
            {
                result.Error = $"{failed.StepName}: {failed.Error}";
                return;
            }

            var displayed = compiled.Layers.Apply(run.FinalStack);
            input = LayerImaging.EncodeRgba(LayerImaging.ToRgba(LayerImaging.Result(displayed)), displayed.Width, displayed.Height);
        }

        var path = PredictionService.GetModelPath(_db.VaultPath, aiModelId);

        // The model record can exist while its file is absent from this database's vault.
        if (!File.Exists(path))
        {
            result.Error = "The AI model file is missing in this database.";
            return;
        }

        // Scoring is synchronous work; keep it off the calling thread.
        var prediction = await Task.Run(
            () => _inference.Predict(aiModelId, path, input, $"job-{Guid.NewGuid():N}"),
            cancellationToken);

        // TopScores is taken as ordered, best first; an empty list leaves the label and confidence
        // unset.
        var top = prediction.TopScores.FirstOrDefault();

        if (top is not null)
        {
            result.Texts["ai.label"] = top.Label;
            // Stored as a percentage: a score of 0.87 gives 87.
            result.Values["ai.confidence"] = top.Score * 100;

            // Variables only hold numbers; a numeric-label model has its
            // number as label too.
            if (double.TryParse(top.Label, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var numeric))
            {
                result.Values["ai.label.value"] = numeric;
            }
        }

        // The weighted average is preferred; the weighted score is used only when the average is
        // null.
        if ((prediction.WeightedAverage ?? prediction.WeightedScore) is { } score)
        {
            result.Values["ai.score"] = score;
        }

        // The AI metric identities are added even when no top score came back.
        result.Metrics.AddRange(await KnownMetrics(null, aiModelId));
    }

    /// <inheritdoc />
    public async Task<byte[]?> ImageOf(CompactMeasurement measurement, string? preferredSourceId = null)
    {
        // When preferredSourceId is null, image files from every source collection are considered.
        var parcel = measurement.Files
            .Where(collection => preferredSourceId is null || collection.SourceId == preferredSourceId)
            .SelectMany(collection => collection.Files)
            .Where(file => file.MimeType?.StartsWith("image/") == true)
            .ToList();

        if (parcel.Count == 0)
        {
            // Falls back once to any source; the retry passes null, so it cannot recurse again.
            return preferredSourceId is null ? null : await ImageOf(measurement);
        }

        // Only the first matching image is loaded.
        return await _measurements.LoadFile(parcel[0].Id);
    }

    private static readonly ConcurrentDictionary<string, List<JobAnalysisMetric>> SeenMetrics = new();
}
