namespace Zalralix.Helpers;

using Microsoft.Extensions.Localization;
using System;
using System.Globalization;

/// <summary>Which plural category a count falls in under the Unicode rules, so a message that needs Formatting with the number in it can still come out agreeing with it in every language that has more than two.</summary>
public enum PluralCategory
{
    One,
    Few,
    Many,
    Other
}

/// <summary>Which plural spelling a dynamic sentence needs, from the Unicode plural rules: the old two-way <c>count == 1</c> spelled Polish numbers ending in 2 to 4 (bar 12 to 14) wrong (pomiary rather than pomiarów), and Czech 2 to 4 likewise.</summary>
/// <remarks>French and Portuguese put only zero beside one; Japanese, Korean and Chinese have one spelling for any number.</remarks>
public static class PluralRules
{
    public static PluralCategory Category(CultureInfo culture, long count)
    {
        // The sign is ignored, so -2 falls in the same category as 2.
        long number = Math.Abs(count);

        return culture.TwoLetterISOLanguageName switch
        {
            "cs" => number == 1 ? PluralCategory.One : number >= 2 && number <= 4 ? PluralCategory.Few : PluralCategory.Many,
            "pl" => number == 1 ? PluralCategory.One
                : number % 10 >= 2 && number % 10 <= 4 && !(number % 100 is >= 12 and <= 14) ? PluralCategory.Few
                : PluralCategory.Many,
            "fr" or "pt" => number <= 1 ? PluralCategory.One : PluralCategory.Many,
            "ja" or "ko" or "zh" => PluralCategory.Other,
            _ => number == 1 ? PluralCategory.One : PluralCategory.Many
        };
    }
}
