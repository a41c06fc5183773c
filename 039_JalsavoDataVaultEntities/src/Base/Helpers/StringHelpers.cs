/*
 * Extensions that change only the case of a string's first character.
 */
namespace Jalsavo.DataVault.Entities.Base.Helpers;

public static class StringHelpers
{
    public static string ToLowerCamelCase(this string value)
    {
        // The string must be non-empty, since Substring(0, 1) throws on an empty one; for example,
        // "FooBar" becomes "fooBar".
        return string.Concat(value.Substring(0, 1).ToLower(), value.AsSpan(1));
    }
    public static string ToUpperCamelCase(this string value)
    {
        return string.Concat(value.Substring(0, 1).ToUpper(), value.AsSpan(1));
    }
}
