/*
 * Intents that create, change and delete Image Lab recipes, each a record of arguments paired with
 * a handler. In each handler, CheckAsync gathers unmet prerequisites and RunAsync does the work.
 * Both handlers look the recipe up by id or exact name through ImageLabIntentSupport.Find and turn
 * away built-in recipes. Saving converts the step inputs through the step registry in both phases.
 * It keeps layer sources and kept outputs in a separate '$layers' step that WithLayers rebuilds
 * and places after the other steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

// ============================================================================
// create / change / delete -- a recipe's steps are replaced as a whole
// ============================================================================

[Intent("save_image_recipe", "Save an Image Lab recipe", Access = IntentAccess.Write)]
[Description(
    "Creates a recipe, or replaces the steps of a saved one (recipe = its id or exact name). Every step type and " +
    "parameter name is checked; nothing is saved while one is wrong. A C# script step or embedded step sources " +
    "need the key's right 'Code'. Built-in recipes cannot be changed: save a copy under a new name.")]
public sealed record SaveImageRecipe(
    [Description("The steps in order.")] List<ImageLabStepInput> Steps,
    [Description("Name of a new recipe, or the new name of the one given by recipe.")] string? Name = null,
    [Description("Id or exact name of a saved recipe to change; omitted, a new recipe.")] string? Recipe = null,
    [Description("Further sources of the measurement the recipe loads as layers under its image " +
                 "(source ids or labels, e.g. [\"Texture\"]); omitted, a changed recipe keeps its own, [] removes them.")]
    List<string>? Layers = null,
    [Description("Layer names kept as images per measurement when the recipe is applied to a table, shown in the " +
                 "measurement's details in a tab named after the recipe (e.g. [\"Objects\"]); omitted, a changed recipe " +
                 "keeps its own, [] removes them.")]
    List<string>? Outputs = null) : IIntent, ICodeCarryingIntent
{
    /// <summary>
    /// Whether the intent carries code is judged from the steps alone; the name, layers and outputs
    /// play no part.
    /// </summary>
    bool ICodeCarryingIntent.CarriesCode => ImageLabIntentSupport.CarriesCode(Steps);
}

public sealed class SaveImageRecipeHandler(IImageRecipeService recipes, ImageLabStepRegistry registry)
    : IntentHandler<SaveImageRecipe>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(SaveImageRecipe intent, IntentContext context)
    {
        // Loads the project's step types before any step is checked, so ToRecipeSteps below can
        // recognise them.
        await registry.EnsureProjectStepsLoaded();
        var unmet = new List<Prerequisite>();

        // When a saved recipe is given, a missing name is allowed because that recipe keeps its
        // own name; only a new recipe must be named.
        if (intent.Recipe is not null)
        {
            var (existing, isBuiltIn, notFound) = await ImageLabIntentSupport.Find(recipes, intent.Recipe);
            if (existing is null)
                unmet.Add(Prerequisite.Unmet("recipe", notFound));
            else if (isBuiltIn)
                unmet.Add(Prerequisite.Unmet("recipe",
                    $"'{existing.Name}' is built in and cannot be changed; omit recipe and give a new name to save a copy."));
        }
        else if (string.IsNullOrWhiteSpace(intent.Name))
            unmet.Add(Prerequisite.Unmet("name", "A new recipe needs a name."));

        // Catches both a null and an empty step list; only a non-empty list goes on to per-step
        // checks, and the converted steps are discarded here.
        if (intent.Steps is not { Count: > 0 })
            unmet.Add(Prerequisite.Unmet("steps", "A recipe needs at least one step."));
        else
        {
            var (_, problems) = ImageLabIntentSupport.ToRecipeSteps(intent.Steps, registry);
            unmet.AddRange(problems.Select(problem => Prerequisite.Unmet("steps", problem)));
        }

        return unmet;
    }

    protected override async Task RunAsync(SaveImageRecipe intent, IntentContext context)
    {
        // Converts the steps again and ignores the problems, which CheckAsync reports as unmet
        // prerequisites.
        var (steps, _) = ImageLabIntentSupport.ToRecipeSteps(intent.Steps, registry);

        ImageRecipe recipe;
        // For a new recipe, null Layers and Outputs become empty lists, so WithLayers sets both
        // sides instead of keeping what the fresh recipe carries.
        if (intent.Recipe is not null)
        {
            // Looks the recipe up again; Item1 is the recipe itself, and the null-forgiving
            // operator assumes it is still found.
            recipe = (await ImageLabIntentSupport.Find(recipes, intent.Recipe)).Item1!;
            // The old '$layers' step is put back behind the new steps so that WithLayers can still
            // read the current layer settings; a null Layers or Outputs then keeps them.
            var was = recipe.Steps.Where(step => step.TypeId == "$layers").ToList();
            recipe.Steps = steps.Concat(was).ToList();
            recipe = WithLayers(recipe, intent.Layers, intent.Outputs);
            // A blank name leaves the old name in place; a given one is trimmed.
            if (!string.IsNullOrWhiteSpace(intent.Name))
                recipe.Name = intent.Name.Trim();
        }
        else
            recipe = WithLayers(new ImageRecipe { Name = intent.Name!.Trim(), Steps = steps },
                intent.Layers ?? new List<string>(), intent.Outputs ?? new List<string>());
        recipe.UpdatedAt = System.DateTimeOffset.UtcNow;

        context.Step($"save recipe '{recipe.Name}' with {steps.Count} steps");
        var saved = await recipes.SaveRecipe(recipe);
        // Output values come from the recipe returned by SaveRecipe, not from the one passed in.
        context.Output["id"] = saved.Identifier;
        context.Output["name"] = saved.Name;
        context.Output["steps"] = steps.Count;
        context.Output["created"] = intent.Recipe is null;
        // Layers lists only each source's Source text, read back from the saved recipe.
        context.Output["layers"] = ImageLabRecipeCodec.ReadLayers(saved).Sources.Select(source => source.Source).ToList();
        context.Output["outputs"] = ImageLabRecipeCodec.ReadLayers(saved).Outputs;
    }

    /// <summary>
    /// The recipe with its layer preferences replaced. Only a given side changes, and what is empty is removed again.
    /// </summary>
    private static ImageRecipe WithLayers(ImageRecipe recipe, IReadOnlyList<string>? sources, IReadOnlyList<string>? outputs)
    {
        // Starts from the layer settings the recipe already carries, so a side passed as null
        // keeps its current value.
        var current = ImageLabRecipeCodec.ReadLayers(recipe);
        if (sources is not null)
            current.Sources = sources.Where(source => !string.IsNullOrWhiteSpace(source))
                .Select(source => new LayerSource { Source = source.Trim() }).ToList();
        // Outputs are trimmed and deduplicated case-sensitively, so [" Objects", "Objects",
        // "objects", ""] becomes ["Objects", "objects"]; sources are trimmed and stripped of
        // blanks but not deduplicated.
        if (outputs is not null)
            current.Outputs = outputs.Where(output => !string.IsNullOrWhiteSpace(output)).Select(output => output.Trim())
                .Distinct(StringComparer.Ordinal).ToList();

        // Every '$layers' step is removed and at most one is added back at the end, holding the
        // settings serialized with Newtonsoft.Json; empty settings leave none.
        recipe.Steps = recipe.Steps.Where(step => step.TypeId != "$layers").ToList();
        if (!current.IsEmpty)
            recipe.Steps.Add(new ImageRecipeStep
            {
                TypeId = "$layers",
                Enabled = true,
                ParametersJson = Newtonsoft.Json.JsonConvert.SerializeObject(current),
            });
        return recipe;
    }
}

/// <summary>
/// Deleting needs the special Delete right on top of write access.
/// </summary>
[Intent("delete_image_recipe", "Delete an Image Lab recipe", Access = IntentAccess.Write, Needs = IntentSpecialRight.Delete)]
[Description("Deletes a saved recipe for good. Tables it was applied to keep their computed columns, marked as from a deleted recipe.")]
public sealed record DeleteImageRecipe(
    [Description("Recipe id or exact name (list_image_recipes).")] string Recipe) : IIntent;

public sealed class DeleteImageRecipeHandler(IImageRecipeService recipes) : IntentHandler<DeleteImageRecipe>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(DeleteImageRecipe intent, IntentContext context)
    {
        var (recipe, isBuiltIn, notFound) = await ImageLabIntentSupport.Find(recipes, intent.Recipe);
        if (recipe is null)
            return new[] { Prerequisite.Unmet("recipe", notFound) };
        // Only an existing, non-built-in recipe passes; the not-found message comes from Find.
        return isBuiltIn
            ? new[] { Prerequisite.Unmet("recipe", $"'{recipe.Name}' is built in and cannot be deleted.") }
            : [];
    }

    protected override async Task RunAsync(DeleteImageRecipe intent, IntentContext context)
    {
        // Finds the recipe again by the same id or name; the null-forgiving operator assumes it is
        // still there.
        var (recipe, _, _) = await ImageLabIntentSupport.Find(recipes, intent.Recipe);
        context.Step($"delete recipe '{recipe!.Name}'");
        await recipes.DeleteRecipe(recipe.Identifier);
        // The id and name reported are those of the recipe as read before it was deleted.
        context.Output["deleted"] = recipe.Identifier;
        context.Output["name"] = recipe.Name!;
    }
}
