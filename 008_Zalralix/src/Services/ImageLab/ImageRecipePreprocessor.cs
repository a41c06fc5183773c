/*
 * Turns stored recipe step lists into runnable step sequences and renders a measurement's images
 * as PNG, running a recipe over each part that has one. Compile decodes the steps through
 * ImageLabRecipeCodec and the step registry, and CompileSourceRecipes keys the compiled recipes by
 * source id. RenderPng leaves part assembly to CompositeImageSource: a part with a recipe is
 * loaded into a layer stack, run through the pipeline runner, reduced to the recipe's preferred
 * layers and encoded. Other parts render without a recipe, and any failed step stops the render
 * with an exception.
 */
using Zalralix.ImageLab;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.ImageLab;

public sealed class ImageRecipePreprocessor
{
    private readonly ImageLabStepRegistry _registry;
    private readonly ImageLabPipelineRunner _runner;

    public ImageRecipePreprocessor(ImageLabStepRegistry registry, ImageLabPipelineRunner runner)
    {
        _registry = registry;
        _runner = runner;
    }

    public CompiledRecipe Compile(string recipeName, List<ImageRecipeStep> steps)
    {
        var loaded = ImageLabRecipeCodec.Load(new ImageRecipe { Name = recipeName, Steps = steps }, _registry);
        // Unknown type ids throw instead of being skipped, so a compiled recipe never quietly runs
        // with steps missing.
        if (loaded.UnknownTypeIds.Count > 0)
        {
            throw new InvalidOperationException(
                $"The recipe \"{recipeName}\" contains unknown steps: {string.Join(", ", loaded.UnknownTypeIds)}");
        }
        return new CompiledRecipe { Name = recipeName, Steps = loaded.Steps, Layers = loaded.Layers };
    }

    public IReadOnlyDictionary<string, CompiledRecipe> CompileModelRecipes(PredictionModel model) =>
        CompileSourceRecipes(model.SourceRecipes);

    /// <summary>
    /// Two entries with the same SourceId make ToDictionary throw, and any recipe that fails to
    /// compile throws here too.
    /// </summary>
    public IReadOnlyDictionary<string, CompiledRecipe> CompileSourceRecipes(IEnumerable<PredictionModelSourceRecipe> sourceRecipes) =>
        sourceRecipes.ToDictionary(recipe => recipe.SourceId, recipe => Compile(recipe.RecipeName, recipe.Steps));

    public sealed class CompiledRecipe
    {
        public required string Name { get; init; }
        public required IReadOnlyList<ImageLabStep> Steps { get; init; }
        public required LayerPreferences Layers { get; init; }
    }

    public Task<byte[]?> RenderPng(
        CompactMeasurement measurement,
        string sourceId,
        IReadOnlyDictionary<string, CompiledRecipe> recipesBySource,
        Func<string, Task<byte[]?>> loadFile,
        CancellationToken cancellationToken = default)
    {
        // With no compiled recipes, the whole measurement takes the plain rendering path.
        if (recipesBySource.Count == 0)
            return CompositeImageSource.RenderPng(measurement, sourceId, loadFile, cancellationToken);

        return CompositeImageSource.RenderPng(
            sourceId,
            partId => recipesBySource.TryGetValue(partId, out var recipe)
                ? RenderRecipePart(measurement, partId, recipe, loadFile, cancellationToken)
                : CompositeImageSource.RenderPart(measurement, partId, loadFile, cancellationToken),
            cancellationToken);
    }

    private async Task<byte[]?> RenderRecipePart(
        CompactMeasurement measurement,
        string partId,
        CompiledRecipe recipe,
        Func<string, Task<byte[]?>> loadFile,
        CancellationToken cancellationToken)
    {
        var source = await LoadPart(measurement, partId, loadFile, cancellationToken);
        if (source == null)
            return null;

        var run = await _runner.Run(source, recipe.Steps, cancellationToken);
        // Only the first stage that reports an error is named in the exception.
        var failed = run.Stages.FirstOrDefault(stage => stage.Error != null);
        if (failed != null)
            throw new InvalidOperationException($"Recipe \"{recipe.Name}\" failed at step \"{failed.StepName}\": {failed.Error}");

        // The final stack is narrowed by the recipe's layer preferences, flattened to one result,
        // converted to RGBA and encoded at the stack's width and height.
        var preferred = recipe.Layers.Apply(run.FinalStack);
        return LayerImaging.EncodeRgba(LayerImaging.ToRgba(LayerImaging.Result(preferred)), preferred.Width, preferred.Height);
    }

    private static async Task<LayerStack?> LoadPart(
        CompactMeasurement measurement,
        string partId,
        Func<string, Task<byte[]?>> loadFile,
        CancellationToken cancellationToken)
    {
        var loader = new ImageLabImageLoader(loadFile);
        // Image parts are tried before heightmap plot data, and the two differ only in the last
        // source flag. Null is returned when neither matches, so the part renders as null.
        if (PredictionMetrics.FindImage(measurement, partId) != null)
            return await loader.LoadFromMeasurement(measurement, new ImageLabSource(partId, AiImageSources.Label(partId), false), cancellationToken);

        if (Zalralix.Services.Gloss.HeightmapPredictionSource.CarriesPlotData(measurement, partId))
            return await loader.LoadFromMeasurement(measurement, new ImageLabSource(partId, AiImageSources.Label(partId), true), cancellationToken);

        return null;
    }
}
