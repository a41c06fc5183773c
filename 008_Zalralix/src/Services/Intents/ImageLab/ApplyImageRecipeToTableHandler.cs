/*
 * Applies an Image Lab recipe to a measurement table, given as a stored recipe or as a definition.
 * CheckAsync gathers every unmet prerequisite at once: the recipe must be found, each of its steps
 * must be known to the step registry, and an image source must be chosen from the table's first
 * measurement. RunAsync repeats both lookups without checking for null, so it relies on CheckAsync
 * having passed. It then stores a definition first, applies the recipe and reports the new columns
 * and computation counts through context.Output.
 */
using Zalralix.Services.ImageLab;                              // Source

namespace Zalralix.Services.Intents.ImageLab;

public sealed class ApplyImageRecipeToTableHandler : IntentHandler<ApplyImageRecipeToTable>
{
    private readonly IImageRecipeService recipes;
    private readonly IImageRecipeAnalysisService analysis;
    private readonly IMeasurementService measurements;
    private readonly Zalralix.Services.ImageLab.ImageLabStepRegistry registry;
    
    public ApplyImageRecipeToTableHandler(IImageRecipeService recipes,
                                          IImageRecipeAnalysisService analysis,
                                          IMeasurementService measurements,
                                          Zalralix.Services.ImageLab.ImageLabStepRegistry registry)
    {
        this.recipes = recipes;
        this.analysis = analysis;
        this.measurements = measurements;
        this.registry = registry;
    }
    
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        ApplyImageRecipeToTable intent, IntentContext context)
    {
        // Project steps are loaded before the recipe is decoded below, because the missing-steps
        // check compares the recipe against this registry.
        await registry.EnsureProjectStepsLoaded();

        List<Prerequisite> unmet = new();

        // Only the recipe and the problem text are used here; the problem text is what gets
        // reported when no recipe is found.
        var (recipe, _, recipeProblem) = await ImageLabIntentSupport.Find(recipes, intent.Recipe);
        if (recipe == null)
        {
            unmet.Add(Prerequisite.Unmet("recipe", recipeProblem!));
        }
        else
        {
            // Decoding against the registry gives a non-null message only when the recipe names
            // steps the registry lacks.
            string? missingSteps = ImageLabRecipeCodec.Load(recipe, registry).MissingStepsMessage();
            if (missingSteps != null)
            {
                unmet.Add(Prerequisite.Unmet("recipe", "The recipe contains " + missingSteps + "."));
            }
        }

        // The source is checked even when the recipe failed, so one check can report both the
        // "recipe" and the "source" problems.
        string? sourceProblem = (await Source(intent)).Problem;
        if (sourceProblem != null)
        {
            unmet.Add(Prerequisite.Unmet("source", sourceProblem));
        }
        
        return unmet;
    }
    
    protected override async Task RunAsync(ApplyImageRecipeToTable intent, IntentContext context)
    {
        var (recipe, isDefinition, problem) = await ImageLabIntentSupport.Find(recipes, intent.Recipe);

        // A recipe passed as a definition is replaced by its stored copy, so the activation and
        // the "recipeId" output use that copy's identifier.
        if (isDefinition)
            recipe = await ImageLabIntentSupport.StoredCopy(recipes, recipe!);

        var (source, sourceProblem) = await Source(intent);
        // The null-forgiving operators depend on CheckAsync having confirmed that both the recipe
        // and the source exist.
        context.Step($"apply '{recipe!.Name}' to {intent.BundleId} on {source!.Id}");

        var activation = await analysis.ApplyToBundle(recipe, intent.BundleId, source, null, context.CancellationToken);

        // Measurement edits notify the engine; column writes do not, and a
        // bound chart should show the new columns.
        measurements.NotifyBundleMeasurementsChanged(intent.BundleId);

        // Status is read after the apply call, so the computed and failed counts and the most
        // frequent error describe this activation.
        var status = await analysis.GetStatus(activation);

        context.Output["activationId"] = activation.Identifier;
        context.Output["recipeId"] = recipe.Identifier;
        context.Output["source"] = source.Id;
        // Each metric of the activation becomes one reported column with its key, label and unit.
        context.Output["columns"] = activation.Metrics.Select(metric => new { metric.Key, metric.Label, metric.Unit }).ToList();
        context.Output["computed"] = status.Computed;
        context.Output["failed"] = status.Failed;
        context.Output["mostFrequentError"] = status.MostFrequentError;
    }

    /// <summary>
    /// Only the first measurement in sorted order is used to describe the available sources,
    /// because the loop returns on its first pass. A table without measurements falls through to
    /// the final message.
    /// </summary>
    private async Task<(ImageLabSource? Source, string? Problem)> Source(ApplyImageRecipeToTable intent)
    {
        var bundle = await measurements.GetMeasurementBundle(intent.BundleId);

        if (bundle == null)
            return (null, "There is no table '" + intent.BundleId + "' in the open database.");

        await foreach (var measurement in measurements.GetSortedMeasurements(bundle, null))
        {
            var sources = ImageLabImageLoader.DescribeSources(measurement, bundle);

            // Choose picks the requested source among the described ones; the quoted label names
            // the first measurement in the problem text it may return.
            return ImageLabMeasurements.Choose(sources, intent.Source,
                "the first measurement of '" + bundle.Name + "'");
        }

        return (null, "The table '" + bundle.Name + "' has no measurements.");
    }
}
