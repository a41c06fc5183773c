namespace Jalsavo.DataVault.Entities.Business.Categories;

using System.Globalization;

/// <summary>
/// Rules for category instances: a category's
/// <see cref="CategoryDefinition.IsNumeric" /> flag restricts instance
/// names to numbers. Numbers are parsed culture-invariantly (values like
/// "123" and "000123" qualify; sign and decimal point allowed, no
/// thousands separators).
/// </summary>
public static class CategoryRules
{
    /// <summary>
    /// Whether instances may be created in the category: AI dataset roles
    /// are an enumeration (training/validation/test), not user-editable.
    /// </summary>
    public static bool AllowsCreatingInstances(CategoryDefinition category)
    {
        // This goes by Kind, not Identifier, so it holds for whichever definition is marked
        // AiDataset.
        return category.Kind != CategoryKind.AiDataset;
    }


    /// <summary>
    /// Whether the name is allowed as an instance name of the category.
    /// </summary>
    public static bool IsValidInstanceName(CategoryDefinition category, string name)
    {
        // A non-numeric category accepts any name, the empty one included.
        return !category.IsNumeric || IsNumericName(name);
    }


    /// <summary>
    /// Whether the name is numeric (culture-invariant, trimmed).
    /// </summary>
    public static bool IsNumericName(string name)
    {
        // Float style also accepts exponents like "1e3" and the invariant "NaN" and "Infinity".
        // Values too large for a double, such as "1e400", parse as infinity and count as numeric.
        return double.TryParse(name.Trim(), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out _);
    }


    /// <summary>
    /// The name's value when numeric, otherwise null (culture-invariant).
    /// </summary>
    public static double? NumericValue(string name)
    {
        // Leading zeros are lost, so "123" and "000123" both give 123.
        return double.TryParse(name.Trim(), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out var value)
        ? value : null;
    }
}
