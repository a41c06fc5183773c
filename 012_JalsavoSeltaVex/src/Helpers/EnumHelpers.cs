namespace Jalsavo.SeltaVex.Helpers;

using System;
using System.Collections.Generic;

/// <summary>
/// Enum helpers docs
/// </summary>
public static class EnumHelpers
{
    /// <summary>
    /// Converts an enum value to a lower camel case string.
    /// </summary>
    /// <typeparam name="T">The Enum type</typeparam>
    public static string ToLowerCamelCase<T>(this T enumValue) where T : Enum
    {
        // For a flags combination or an undefined value, ToString can give "A, B" or a number, and
        // only the first character is lowercased.
        var name = enumValue.ToString();
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }

        return char.ToLower(name[0]) + name.Substring(1);
    }

    /// <summary>
    /// Tries to convert a list of enum strings to a list of enum values.
    /// </summary>
    /// <typeparam name="TEnum">Enum type</typeparam>
    /// <param name="keys">Enum string values</param>
    /// <param name="values">Returned enum values</param>
    /// <param name="invalidKeys">Keys that couldn't be parsed</param>
    /// <param name="ignoreCase">Parse case-insensitively</param>
    public static bool TryToEnumList<TEnum>(
        IEnumerable<string>? keys,
        out List<TEnum> values,
        out List<string> invalidKeys,
        bool ignoreCase = true)
        where TEnum : struct, Enum
    {
        values = [];
        invalidKeys = [];

        // A null input counts as success, with both lists empty.
        if (keys == null)
        {
            return true;
        }

        foreach (var key in keys)
        {
            // Blank keys are reported as invalid, and a null key is recorded as an empty string.
            if (string.IsNullOrWhiteSpace(key))
            {
                invalidKeys.Add(key ?? string.Empty);
                continue;
            }

            // Enum.TryParse also accepts numeric strings such as "42" even when no member has that
            // value.
            if (Enum.TryParse<TEnum>(key, ignoreCase, out var enumValue))
            {
                values.Add(enumValue);
            }
            else
            {
                invalidKeys.Add(key);
            }
        }

        // Valid values are still returned when the method returns false, so a caller can keep the
        // partial result.
        return invalidKeys.Count == 0;
    }
}
