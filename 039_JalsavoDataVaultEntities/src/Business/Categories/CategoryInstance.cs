namespace Jalsavo.DataVault.Entities.Business.Categories;

using CompactMeasurement;

/// <summary>
/// An instance of a category, e.g. batch "12345" or project "Housing".
/// </summary>
public class CategoryInstance
{
    /// <summary>
    /// The identification behind the title.
    /// </summary>
    public string Identifier { get; set; } = null!;


    /// <summary>
    /// The ID of the category this instance belongs to.
    /// </summary>
    public required string CategoryId { get; set; }


    /// <summary>
    /// The title.
    /// </summary>
    public string Name { get; set; } = "";


    /// <summary>
    /// An optional description.
    /// </summary>
    public string? Description { get; set; }


    /// <summary>
    /// An optional color as "#RRGGBB"; falls back to the category's.
    /// </summary>
    public string? Color { get; set; }


    /// <summary>
    /// Whether the instance is hidden from default listings.
    /// </summary>
    public bool IsArchived { get; set; }


    /// <summary>
    /// Stable key of an intrinsic system instance, e.g. the AI dataset
    /// roles training/validation/test: makes them identifiable regardless
    /// of IDs and display language. Null for ordinary instances.
    /// </summary>
    public string? SystemKey { get; set; }


    /// <summary>
    /// Provenance of the instance.
    /// </summary>
    public DefinitionProvenance Provenance { get; set; } = null!;
}
