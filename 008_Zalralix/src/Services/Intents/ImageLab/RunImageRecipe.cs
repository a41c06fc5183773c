/*
 * Runs image-analysis steps on a single image and stores nothing, taking the steps either from a
 * saved recipe or from steps supplied in the request. CheckAsync and RunAsync both call the
 * private Steps helper, and RunAsync ignores its error half, so a recipe problem reaches the
 * caller through the check. The image comes from ImageLabMeasurements.Input, which takes either a
 * measurement source or a file path. RunAsync also passes layer sources merged from the saved
 * recipe and the request. The image label, layer list, any load warnings and the runner's result
 * go to the context output.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Zalralix.ImageLab;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

/// <summary>
/// Runs a recipe (or steps given directly) on one image — a source of a measurement,
/// or a file — and returns every step's metrics, warnings and errors. Stores nothing.
/// </summary>
[Intent("run_image_recipe", "Run an Image Lab recipe", Access = IntentAccess.Read)]
[Description("Runs a recipe, or steps given directly, on one image and returns every step's metrics, warnings, overlays and errors. Nothing is stored. The image is a source of a measurement (bundleId, measurementId, source from list_image_lab_sources) or an image file (imagePath). Steps given directly with a C# script step need the key's right 'Code'.")]
public sealed record RunImageRecipe(
    [property: Description("Recipe id or exact name; omitted when steps are given.")]
    string? Recipe = null,
    [property: Description("Steps to run instead of a saved recipe, as save_image_recipe takes them.")]
    List<ImageLabStepInput>? Steps = null,
    [property: Description("The bundle (table) id of the measurement.")]
    string? BundleId = null,
    [property: Description("The measurement id.")]
    string? MeasurementId = null,
    [property: Description("Source id (list_image_lab_sources); omitted, the measurement's only source, or its first stored image.")]
    string? Source = null,
    [property: Description("Absolute path of an image file (PNG, JPEG, BMP, TIFF) instead of a measurement.")]
    string? ImagePath = null,
    [property: Description("Further sources of the measurement loaded as layers under the image, aligned to its pixels (e.g. [\"Texture\"] with source Surface); steps pick them with their layer parameters. A saved recipe brings its own; these are added.")]
    List<string>? Layers = null) : IIntent, ICodeCarryingIntent
{
    /// <inheritdoc />
    bool ICodeCarryingIntent.CarriesCode => ImageLabIntentSupport.CarriesCode(Steps);
}

/// <summary>Handles <see cref="RunImageRecipe"/>.</summary>
public sealed class RunImageRecipeHandler : IntentHandler<RunImageRecipe>
{
    private readonly IImageRecipeService _recipes;
    private readonly IMeasurementService _measurements;
    private readonly ImageLabStepRegistry _registry;
    private readonly ImageLabPipelineRunner _runner;

    /// <summary>Initializes a new instance of the <see cref="RunImageRecipeHandler"/> class.</summary>
    public RunImageRecipeHandler(IImageRecipeService recipes, IMeasurementService measurements,
        ImageLabStepRegistry registry, ImageLabPipelineRunner runner)
    {
        _recipes = recipes;
        _measurements = measurements;
        _registry = registry;
        _runner = runner;
    }

    /// <inheritdoc />
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(RunImageRecipe intent, IntentContext context)
    {
        // The registry is prepared before Steps runs, because both ToRecipeSteps and the recipe
        // codec resolve step types through it.
        await _registry.EnsureProjectStepsLoaded();
        var unmet = new List<Prerequisite>();

        var (_, stepsError) = await Steps(intent);
        if (stepsError is not null)
            unmet.Add(Prerequisite.Unmet("recipe", stepsError));

        // A link never names a file to read from the analyst's disk.
        if (context.Start.Origin == IntentOrigin.DeepLink
            && !string.IsNullOrWhiteSpace(intent.ImagePath))
        {
            unmet.Add(Prerequisite.Unmet("image", "A link cannot name an image file; name a measurement instead."));
            // Returning here skips the image lookup, so the file path from a deep link is never
            // passed to Input.
            return unmet;
        }

        // The check calls Input without layer sources.
        var (_, _, imageError) = await ImageLabMeasurements.Input(
            _measurements, intent.BundleId, intent.MeasurementId, intent.Source, intent.ImagePath);
        if (imageError is not null)
            unmet.Add(Prerequisite.Unmet("image", imageError));

        return unmet;
    }

    /// <inheritdoc />
    protected override async Task RunAsync(RunImageRecipe intent, IntentContext context)
    {
        // Steps is evaluated again rather than carried over from CheckAsync, and its error half is
        // discarded.
        var (steps, _) = await Steps(intent);
        var layerSources = await Sources(intent);

        // Input returns a loader rather than pixels; the image is read only when the loader is
        // invoked with the cancellation token below, and label names the image in progress steps,
        // errors and output.
        var (image, label, error) = await ImageLabMeasurements.Input(
            _measurements, intent.BundleId, intent.MeasurementId, intent.Source, intent.ImagePath, layerSources);
        context.Step($"load {label}");
        var (stack, warnings) = await image(context.CancellationToken);
        // A null stack means the image could not be read, and the request then fails with an
        // exception naming the image.
        if (stack is null)
            throw new InvalidOperationException($"{label} could not be read as an image.");

        context.Step($"run {steps.Count} steps on {label}");
        var result = await _runner.Run(stack, steps, context.CancellationToken);

        context.Output["image"] = label;
        context.Output["layers"] = stack.Layers.Select(l => new { l.Name, Kind = l.Kind.ToString() }).ToList();
        // The warnings key is written only when the loader reported at least one warning, so it is
        // absent otherwise.
        if (warnings.Count > 0)
            context.Output["warnings"] = warnings.Select(warning => warning.ToString()).ToList();
        context.Output["result"] = ImageLabIntentSupport.DescribeRun(result);
    }

    private async Task<List<LayerSource>> Sources(RunImageRecipe intent)
    {
        // Layer sources come from the saved recipe first and from the request's Layers after, so
        // request layers are added to the recipe's and never replace them. When steps are given
        // directly, Recipe is null and only request layers apply.
        var fromRecipe = intent.Recipe is not null
            && (await ImageLabIntentSupport.Find(_recipes, intent.Recipe)).Recipe is { } saved
            ? ImageLabRecipeCodec.ReadLayers(saved).Sources
            : new List<LayerSource>();
        var sources = new List<LayerSource>();
        sources.AddRange(fromRecipe);
        // Blank entries are dropped and the rest trimmed; for example [" Texture ", ""] yields a
        // single source named Texture.
        sources.AddRange((intent.Layers ?? new List<string>()).Where(layer => !string.IsNullOrWhiteSpace(layer))
            .Select(layer => new LayerSource { Source = layer.Trim() }));
        return sources;
    }

    private async Task<(List<ImageLabStep>? Steps, string? Error)> Steps(RunImageRecipe intent)
    {
        // An empty Steps list counts as no steps and falls through to the recipe lookup.
        if (intent.Steps is { Count: > 0 })
        {
            if (intent.Recipe is not null)
                return (null, "Give either recipe or steps, not both.");

            var (recipeSteps, stepErrors) = ImageLabIntentSupport.ToRecipeSteps(intent.Steps, _registry);
            if (stepErrors.Count > 0)
                return (null, string.Join(" ", stepErrors));
            // Direct steps are wrapped in an unsaved recipe named MCP so they pass through the
            // same Load checks as a saved recipe.
            return Load(new ImageRecipe { Name = "MCP", Steps = recipeSteps });
        }

        var (recipe, _, error) = await ImageLabIntentSupport.Find(_recipes, intent.Recipe);
        return recipe is null ? (null, error) : Load(recipe);
    }

    private (List<ImageLabStep>? Steps, string? Error) Load(ImageRecipe recipe)
    {
        var loaded = ImageLabRecipeCodec.Load(recipe, _registry);
        // A recipe naming any step the registry cannot resolve is rejected as a whole instead of
        // being run with that step left out.
        if (loaded.MissingStepsMessage() is { } missing)
            return (null, $"The recipe contains {missing}.");
        // An empty step list is an error too, so callers get either a non-empty list or a message.
        return loaded.Steps.Count > 0 ? (loaded.Steps, null) : (null, "The recipe has no steps.");
    }
}
