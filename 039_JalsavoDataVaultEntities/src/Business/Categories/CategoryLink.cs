namespace Jalsavo.DataVault.Entities.Business.Categories;

using CompactMeasurement;

/// <summary>
/// A link between two category instances, e.g. a batch belongs to a
/// project.
/// </summary>
public class CategoryLink
{
    /// <summary>
    /// The identification behind the title.
    /// </summary>
    public string Identifier { get; set; } = null!;


    /// <summary>
    /// The linked instance's ID.
    /// </summary>
    public required string InstanceAId { get; set; }


    /// <summary>
    /// The other linked instance's ID.
    /// </summary>
    public required string InstanceBId { get; set; }
}
