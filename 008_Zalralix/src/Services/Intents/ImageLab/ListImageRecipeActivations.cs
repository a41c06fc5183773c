/*
 * Answers a read request for one table by asking the analysis service for every recipe activation
 * on the bundle, then fetching each activation's status and merging the two into one anonymous
 * record per activation. CheckAsync reports an unmet prerequisite when the measurement service
 * finds no bundle with that id, so RunAsync is reached only for an existing table. The collected
 * records are written to the context output under "activations".
 */
using System.ComponentModel;
using Zalralix.Services;
using Zalralix.Services.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

/// <summary>
/// Lists the Image Lab recipes applied to a measurement bundle as metric columns.
/// </summary>
[Intent("list_image_recipe_activations", "List the recipes applied to a table", Access = IntentAccess.Read)]
[Description("Lists the Image Lab recipes applied to a table as metric columns, with their source, columns and how many rows were computed or failed.")]
public sealed record ListImageRecipeActivations(
    [property: Description("The bundle (table) id.")]
    string BundleId) : IIntent;

/// <summary>
/// Handles <see cref="ListImageRecipeActivations"/>.
/// </summary>
public sealed class ListImageRecipeActivationsHandler : IntentHandler<ListImageRecipeActivations>
{
    private readonly IImageRecipeAnalysisService _analysis;
    private readonly IMeasurementService _measurements;

    /// <summary>
    /// Initializes a new instance of <see cref="ListImageRecipeActivationsHandler"/>.
    /// </summary>
    public ListImageRecipeActivationsHandler(IImageRecipeAnalysisService analysis, IMeasurementService measurements)
        => (_analysis, _measurements) = (analysis, measurements);

    /// <inheritdoc />
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(ListImageRecipeActivations intent, IntentContext context)
        => await _measurements.GetMeasurementBundle(intent.BundleId) is not null
            ? Array.Empty<Prerequisite>()
            : [Prerequisite.Unmet("bundleId", $"There is no table '{intent.BundleId}' in the open database.")];

    /// <inheritdoc />
    protected override async Task RunAsync(ListImageRecipeActivations intent, IntentContext context)
    {
        var list = new List<object>();
        foreach (var activation in await _analysis.GetActivations(intent.BundleId))
        {
            // Statuses are fetched one activation at a time and awaited in turn, so the output
            // keeps the order in which GetActivations returned the activations.
            var status = await _analysis.GetStatus(activation);
            // The three status flags become true or null rather than true or false, so a false
            // flag is output as null; for example RecipeDeleted false with Stale true gives
            // RecipeDeleted null and Stale true.
            list.Add(new
            {
                activation.Identifier,
                activation.RecipeId,
                activation.RecipeName,
                activation.SourceId,
                activation.SourceLabel,
                Metrics = activation.Metrics.Select(metric => new { metric.Key, metric.Label, metric.Unit }).ToList(),
                status.Computed,
                status.Failed,
                status.MostFrequentError,
                RecipeDeleted = status.RecipeDeleted ? true : (bool?)null,
                Stale = status.Stale ? true : (bool?)null,
                CalibrationChanged = status.CalibrationChanged ? true : (bool?)null
            });
        }

        context.Output["activations"] = list;
    }
}
