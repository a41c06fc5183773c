using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// Resolves the "default" value of each category for a measurement, used to fill the category
/// columns. The defaults come from the measurement's <see cref="StoredCategoryDefault"/> entries.
/// </summary>
public static class CategoryColumns
{
    /// <summary>
    /// Meta-field key → value for the categories of which <paramref name="bundle"/> carries a
    /// default. Empty when it carries none — the columns then show no value either way.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, string>> ResolveDefaultMetaValues(
        MeasurementBundle bundle, ICategoryService categoryService)
    {
        Dictionary<string, string> result = new();
        // With no stored defaults, both category lookups are skipped and an empty map is returned.
        if (bundle.CategoryDefaults.Count == 0) return result;

        // Both lists are fetched once before the loop, so each stored default costs only an
        // in-memory search.
        var categories = await categoryService.GetCategories();
        var allInstances = await categoryService.GetInstances(null);
        foreach (StoredCategoryDefault stored in bundle.CategoryDefaults)
        {
            // The stored defaults carry identifiers only; resolve display names for the columns.
            // The instances are resolved against all categories.
            var categoryDefinition = categories.FirstOrDefault(candidate => candidate.Identifier == stored.CategoryId);
            var instance = allInstances.FirstOrDefault(candidate => candidate.Identifier == stored.InstanceId);
            // A default whose category or instance no longer resolves is skipped, so its column
            // stays empty. When two defaults map to the same key, the later one wins.
            if (categoryDefinition != null && instance != null)
                result[Jalsavo.DataVault.Entities.Business.Categories.CategoryFields.MetaFieldKey(categoryDefinition)] = instance.Name;
        }
        return result;
    }
}
