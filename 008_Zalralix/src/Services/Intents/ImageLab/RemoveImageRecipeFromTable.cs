/*
 * Removes one applied recipe, called an activation, from a table, with the columns and values it
 * computed; the recipe itself is left alone. CheckAsync requires the table to exist and exactly
 * one activation to match the given key. RunAsync runs the same lookup again, removes that
 * activation, notifies listeners of the bundle change and reports what was removed.
 */
using System.ComponentModel;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

[Intent("remove_image_recipe_from_table", "Remove an Image Lab recipe from a table",
        Access = IntentAccess.Write)]
[Description("Removes the columns of an applied recipe from a table, with their computed " +
             "values. The recipe itself stays.")]
public sealed record RemoveImageRecipeFromTable(
    [property: Description("The bundle (table) id.")]
    string BundleId,
    [property: Description("Activation id (list_image_recipe_activations), or the recipe's " +
                           "id or name.")]
    string Activation) : IIntent;

public sealed class RemoveImageRecipeFromTableHandler : IntentHandler<RemoveImageRecipeFromTable>
{
    private readonly IImageRecipeAnalysisService analysis;
    private readonly IMeasurementService measurements;

    public RemoveImageRecipeFromTableHandler(IImageRecipeAnalysisService analysis,
                                             IMeasurementService measurements)
    {
        this.analysis = analysis;
        this.measurements = measurements;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        RemoveImageRecipeFromTable intent, IntentContext context)
    {
        // The table is checked first and the method returns early, so no activation lookup runs
        // for a missing table.
        if (await measurements.GetMeasurementBundle(intent.BundleId) == null)
        {
            return new[] { Prerequisite.Unmet("bundleId", "There is no table '" + intent.BundleId + "' in the open database.") };
        }

        var (activation, problem) = await Find(intent);

        // An empty array means every prerequisite is met.
        return activation != null ? Array.Empty<Prerequisite>() : new[] { Prerequisite.Unmet("activation", problem!) };
    }

    protected override async Task RunAsync(RemoveImageRecipeFromTable intent, IntentContext context)
    {
        // This second lookup relies on CheckAsync having found exactly one match; the activation
        // list could differ if it changed between the two calls.
        var (activation, _) = await Find(intent);

        context.Step("remove '" + activation!.RecipeName + "' from " + intent.BundleId);

        await analysis.RemoveActivation(activation.Identifier);

        // Column writes do not notify the engine; a bound chart should lose the
        // columns.
        measurements.NotifyBundleMeasurementsChanged(intent.BundleId);

        context.Output["removed"] = activation.Identifier;
        context.Output["recipe"] = activation.RecipeName;
    }

    // By activation id, or by the recipe's id or name — the name an analyst uses.
    private async Task<(ImageRecipeActivation? Activation, string? Problem)> Find(
        RemoveImageRecipeFromTable intent)
    {
        var activations = await analysis.GetActivations(intent.BundleId);

        // The key is trimmed, then compared exactly with the activation id and the recipe id but
        // case-insensitively with the recipe name, so " nuclei " matches a recipe named "Nuclei".
        var key = intent.Activation.Trim();
        var matches = activations
            .Where(activation => activation.Identifier == key
                              || activation.RecipeId == key
                              || string.Equals(activation.RecipeName, key, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Only a single match is accepted; two activations of the same recipe both match its name
        // or id.
        if (matches.Count == 1)
            return (matches[0], null);

        if (matches.Count == 0)
        {
            // With no match, the message lists each applied recipe with its activation id, so the
            // caller can retry with a valid key.
            return (null, activations.Count == 0
                ? "No recipe is applied to this table."
                : $"No applied recipe matches '{key}'. Applied: {string.Join(", ", activations.Select(activation => $"'{activation.RecipeName}' ({activation.Identifier})"))}.");
        }

        // Activation ids are offered to tell the matches apart, since a name or recipe id would
        // match all of them again.
        return (null, $"Several applied recipes match '{key}'; name one by activation id: {string.Join(", ", matches.Select(activation => activation.Identifier))}.");
    }
}
