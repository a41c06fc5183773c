namespace Jalsavo.DataVault.Entities.Business.Categories;

/// <summary>
/// Field keys of categories in profile metric lists and measurement rows:
/// each category has up to two fields, the assignment
/// (<see cref="CustomMetaPrefix" />{id}) and the kind reference
/// (<see cref="IdPrefix" />{id}); the system categories' assignments are
/// in their fixed metric keys.
/// </summary>
/// <remarks>
/// The assignment and kind reference of one category are independent
/// fields.
/// </remarks>
public static class CategoryFields
{
    /// <summary>
    /// Prefix of the system categories' fixed metric keys.
    /// </summary>
    public const string MetaPrefix = "Meta_";

    /// <summary>
    /// Custom categories' assignment field key: the category's identifier
    /// suffix.
    /// </summary>
    public const string CustomMetaPrefix = "Meta_Cat_";

    /// <summary>
    /// The category's kind reference field key: the category's identifier
    /// suffix.
    /// </summary>
    public const string IdPrefix = "CatId_";


    /// <summary>
    /// The category's assignment field key: system categories their fixed
    /// metric key (Meta_Project, Meta_Batch, Meta_Material, Meta_Customer,
    /// Meta_AiDataset), custom ones
    /// <see cref="CustomMetaPrefix" />{identifier}.
    /// </summary>
    public static string MetaFieldKey(CategoryDefinition category)
    {
        // The switch is ordinal and case-sensitive. "Project" is therefore treated as custom and
        // becomes "Meta_Cat_Project", whereas "project" maps to "Meta_Project".
        return category.Identifier switch
        {
            CategoryDefinition.ProjectId => "Meta_Project",
            CategoryDefinition.BatchId => "Meta_Batch",
            CategoryDefinition.MaterialId => "Meta_Material",
            CategoryDefinition.CustomerId => "Meta_Customer",
            CategoryDefinition.AiDatasetId => "Meta_AiDataset",
            _ => CustomMetaPrefix + category.Identifier
        };
    }


    /// <summary>
    /// The category's kind reference field key: <see cref="IdPrefix" />{id}.
    /// </summary>
    public static string IdFieldKey(string categoryId)
    {
        // The id is not checked. For example, "batch" gives "CatId_batch".
        return IdPrefix + categoryId;
    }


    /// <summary>
    /// Whether the field key is a category kind reference (rather than an
    /// assignment).
    /// </summary>
    public static bool IsIdField(string fieldKey)
    {
        // Assignment keys start with "Meta_", so they never match here. The test is
        // case-sensitive.
        return fieldKey.StartsWith(IdPrefix, StringComparison.Ordinal);
    }
}
