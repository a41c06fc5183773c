namespace Jalsavo.DataVault.Entities.Business.Categories;

using CompactMeasurement;

/// <summary>
/// A kind of instances a user may categorize measurements with, e.g.
/// "project" or "batch". System categories are built in; the rest are
/// custom.
/// </summary>
/// <remarks>
/// The classification kind <see cref="Kind" /> lets code treat categories
/// without matching identifiers.
/// </remarks>
public class CategoryDefinition
{
    /// <summary>
    /// System category: projects. Fixed metric key Meta_Project.
    /// </summary>
    public const string ProjectId = "project";

    /// <summary>
    /// System category: batches.
    /// </summary>
    public const string BatchId = "batch";

    /// <summary>
    /// System category: materials.
    /// </summary>
    public const string MaterialId = "material";

    /// <summary>
    /// System category: customers.
    /// </summary>
    public const string CustomerId = "customer";

    /// <summary>
    /// System category for AI datasets: the role a measurement plays when
    /// it trains, validates or tests a model.
    /// </summary>
    public const string AiDatasetId = "ai_dataset";


    /// <summary>
    /// All system category identifiers, in their fixed order.
    /// </summary>
    public static readonly string[] SystemIds =
    [
        ProjectId,
        BatchId,
        MaterialId,
        CustomerId,
        AiDatasetId
    ];


    /// <summary>
    /// System categories cannot be deleted.
    /// </summary>
    public bool IsSystem { get; set; }


    /// <summary>
    /// The identification behind the title.
    /// </summary>
    public string Identifier { get; set; } = null!;


    /// <summary>
    /// The metric name (any language).
    /// </summary>
    public string Name { get; set; } = "";


    /// <summary>
    /// A symbol name.
    /// </summary>
    public string Icon { get; set; } = "tag";


    /// <summary>
    /// Hex color "#RRGGBB".
    /// </summary>
    public string Color { get; set; } = "#8e8e93";


    /// <summary>
    /// The sort order.
    /// </summary>
    public int SortOrder { get; set; }


    /// <summary>
    /// The classification kind; the AI dataset category is treated
    /// specially.
    /// </summary>
    public CategoryKind Kind { get; set; }


    /// <summary>
    /// Whether the category's instance names are numeric (see
    /// <see cref="CategoryRules" />).
    /// </summary>
    public bool IsNumeric { get; set; }


    /// <summary>
    /// Provenance of the definition.
    /// </summary>
    public DefinitionProvenance Provenance { get; set; } = null!;
}
