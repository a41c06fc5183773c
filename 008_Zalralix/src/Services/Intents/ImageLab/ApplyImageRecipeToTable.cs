using System.ComponentModel;
using Zalralix.Services;

namespace Zalralix.Services.Intents.ImageLab;

/// <summary>
/// Runs a recipe across a table so its metrics appear as table columns.
/// </summary>
[Intent("apply_image_recipe_to_table", "Apply an Image Lab recipe to a table", Access = IntentAccess.Write)]
[Description("Runs a recipe over one image source of every measurement of a table and shows its metrics as table columns; measurements added later are computed too. Applying the same recipe again replaces its earlier results. Returns how many rows were computed and failed.")]
public sealed record ApplyImageRecipeToTable(
    [property: Description("Recipe id or exact name; a built-in one is saved as a copy first.")]
    string Recipe,
    [property: Description("The bundle (table) id.")]
    string BundleId,
    [property: Description("Source id (list_image_lab_sources); omitted, the one source the table's first measurement offers, or its first stored image.")]
    string? Source = null) : IIntent;
