namespace Jalsavo.SeltaVex.Helpers;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// Error helper docs
/// </summary>
public static partial class ErrorHelpers
{
    /// <summary>
    /// Extracts error number from a string like [E273] or E273
    /// </summary>
    /// <param name="input">The input string</param>
    public static string ExtractErrorNumber(this string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return "E0";
        }

        var match = ErrorCodeRegex().Match(input);
        // Only the first match is returned; "[E273] E5" gives "E273", and input with no match
        // falls back to "E0".
        return match.Success ? match.Value : "E0";
    }

    /// <summary>
    /// Extracts the error number from an enum value that follows the "E###_Description" pattern.
    /// </summary>
    /// <param name="enumValue">The enum value</param>
    public static string ExtractErrorNumber(this Enum enumValue)
    {
        // A boxed enum argument can be null only when called as a static method, because the
        // extension receiver is otherwise always non-null.
        if (enumValue is null)
        {
            throw new ArgumentNullException(nameof(enumValue), "Enum value cannot be null.");
        }

        var enumName = enumValue.ToString();
        return enumName.ExtractErrorNumber();
    }

    /// <summary>
    /// Finds error code like E123
    /// </summary>
    [GeneratedRegex(@"E\d+")]
    private static partial Regex ErrorCodeRegex();
}
