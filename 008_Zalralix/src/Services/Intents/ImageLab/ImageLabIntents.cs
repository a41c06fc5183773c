/*
 * Provides three read-only intents for Image Lab: list step types, list recipes, and show one
 * recipe. Each record carries the caller's arguments, and its handler reports unmet prerequisites
 * from CheckAsync and writes its result into context.Output under a fixed key from RunAsync. Step
 * lookups merge built-in and project steps through the shared registry, which must be loaded
 * first. Recipe lookup goes through ImageLabIntentSupport.Find in both CheckAsync and RunAsync, so
 * the recipe is resolved twice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Zalralix.Services.ImageLab;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Zalralix.Services.Intents.ImageLab;

[Intent("list_image_lab_steps", "List Image Lab step types", Access = IntentAccess.Read)]
[Description(
    "Lists the Image Lab step types this installation knows (built-in and from step projects), by category. With "
    + "typeId, returns that step's parameters: name, type, range, choices, default and when it is shown. Recipes refer to steps by typeId and "
    + "set parameters by name.")]
public sealed record ListImageLabSteps(
    [property: Description("A step type id: returns its parameters.")] string TypeId = null,
    [property: Description("Only steps of this category, e.g. \"Filter\" or \"Measure\".")] string Category = null) : IIntent;

public sealed class ListImageLabStepsHandler(ImageLabStepRegistry registry) : IntentHandler<ListImageLabSteps>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        ListImageLabSteps intent,
        IntentContext context)
    {
        await registry.EnsureProjectStepsLoaded();

        // A blank TypeId counts as absent. Find trims and ignores case, so " blur " matches a type
        // "Blur". Loading project steps above matters because Find searches them too.
        if (!string.IsNullOrWhiteSpace(intent.TypeId) && Find(intent.TypeId) is null)
        {
            return [Prerequisite.Unmet(
                "typeId",
                "There is no step type '" + intent.TypeId + "'; call list_image_lab_steps without typeId for the list.")];
        }

        return [];
    }

    protected override Task RunAsync(ListImageLabSteps intent, IntentContext context)
    {
        // This branch does not load project steps itself, so it depends on the registry already
        // holding them, as CheckAsync ensures.
        if (!string.IsNullOrWhiteSpace(intent.TypeId))
        {
            context.Output["step"] = ImageLabIntentSupport.DescribeStepType(Find(intent.TypeId), true);
            return Task.CompletedTask;
        }

        // The filter trims the category and ignores case, but GroupBy uses each type's Category as
        // stored, so the group keys keep the registry's spelling. An unknown category gives an
        // empty list, not an error.
        context.Output["categories"] = Types()
            .Where(type => string.IsNullOrWhiteSpace(intent.Category)
                || string.Equals(type.Category, intent.Category.Trim(), StringComparison.OrdinalIgnoreCase))
            .GroupBy(type => type.Category)
            .Select(group => new { group.Key, Steps = group.Select(type => (object)ImageLabIntentSupport.DescribeStepType(type, false)).ToList() })
            .ToList();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Built-in types come first, and DistinctBy keeps the first of each TypeId, so a project step
    /// that reuses a built-in id is hidden. DistinctBy compares ids exactly, while Find ignores
    /// case, so "Blur" and "blur" both stay listed and Find returns whichever comes first.
    /// </summary>
    private IEnumerable<ImageLabStepRegistry.StepType> Types() =>
        registry.Supported.Concat(registry.ProjectSteps).DistinctBy(type => type.TypeId);

    private ImageLabStepRegistry.StepType Find(string typeId) =>
        Types().FirstOrDefault(type => string.Equals(type.TypeId, typeId.Trim(), StringComparison.OrdinalIgnoreCase));
}

[Intent("list_image_recipes", "List Image Lab recipes", Access = IntentAccess.Read)]
[Description("Lists the saved Image Lab recipes (one library for every database) and the built-in ones, with their steps.")]
public sealed record ListImageRecipes() : IIntent;

public sealed class ListImageRecipesHandler(IImageRecipeService recipes) : IntentHandler<ListImageRecipes>
{
    /// <summary>
    /// Saved recipes are sorted by name, ignoring case, and built-ins follow in the order of
    /// ImageLabBuiltInRecipes.All. A built-in's id is its name prefixed with "built-in:", so a
    /// built-in named "Sharpen" gets the id "built-in:Sharpen".
    /// </summary>
    protected override async Task RunAsync(ListImageRecipes intent, IntentContext context) =>
        context.Output["recipes"] = (await recipes.GetRecipes())
            .OrderBy(recipe => recipe.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(recipe => Summary(recipe, recipe.Identifier, false))
            .Concat(ImageLabBuiltInRecipes.All.Select(recipe => Summary(recipe, "built-in:" + recipe.Name, true)))
            .ToList();

    /// <summary>
    /// For built-in recipes, updatedAt is null. Steps with TypeId "$layers" are left out of the
    /// step list. carriesCode is either true or null, never false.
    /// </summary>
    private static object Summary(ImageRecipe recipe, string id, bool builtIn) => new
    {
        id,
        recipe.Name,
        builtIn,
        updatedAt = builtIn ? null : (DateTimeOffset?)recipe.UpdatedAt,
        steps = recipe.Steps
            .Where(step => step.TypeId != "$layers")
            .Select(step => step.TypeId)
            .ToList(),
        carriesCode = ImageLabIntentSupport.CarriesCode(recipe) ? (bool?)true : null
    };
}

[Intent("get_image_recipe", "Show an Image Lab recipe", Access = IntentAccess.Read)]
[Description(
    "Returns a recipe with every step and its parameters by name (enum values by name), as save_image_recipe takes "
    + "them back. Script code and embedded step sources are left out unless includeCode is true.")]
public sealed record GetImageRecipe(
    [property: Description("Recipe id or exact name (list_image_recipes); \"built-in:<name>\" for a built-in one.")] string Recipe,
    [property: Description("Include script code and embedded step sources.")] bool IncludeCode = false) : IIntent;

public sealed class GetImageRecipeHandler(IImageRecipeService recipes, ImageLabStepRegistry registry) : IntentHandler<GetImageRecipe>
{
    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(GetImageRecipe intent, IntentContext context)
    {
        // Find returns the recipe, whether it is built in, and a message. The message becomes the
        // prerequisite text when no recipe matches.
        var (recipe, _, missing) = await ImageLabIntentSupport.Find(recipes, intent.Recipe);
        if (recipe is not null)
        {
            return [];
        }

        return [Prerequisite.Unmet("recipe", missing)];
    }

    protected override async Task RunAsync(GetImageRecipe intent, IntentContext context)
    {
        // DescribeRecipe receives the registry, so project steps are loaded before the recipe is
        // described.
        await registry.EnsureProjectStepsLoaded();
        var (recipe, builtIn, _) = await ImageLabIntentSupport.Find(recipes, intent.Recipe);
        context.Output["recipe"] = ImageLabIntentSupport.DescribeRecipe(recipe, builtIn, registry, intent.IncludeCode);
    }
}
