namespace Zalralix.Helpers;

using Microsoft.Extensions.Localization;
using System.Globalization;

/// <summary>Picks the singular or plural sentence by <see cref="PluralRules"/> and fills it in through the localizer.</summary>
public static class LocalizerPlural
{
    /// <summary>The sentence for <paramref name="count"/>, with the count as {0}.</summary>
    public static LocalizedString Plural(this IStringLocalizer localizer, long count, string one, string other) =>
        localizer[Pick(count, one, other), count];

    /// <summary>The sentence for <paramref name="count"/>, filled with <paramref name="arguments"/>.</summary>
    public static LocalizedString PluralFormat(this IStringLocalizer localizer, long count, string one, string other, params object[] arguments) =>
        localizer[Pick(count, one, other), arguments];

    private static string Pick(long count, string one, string other) =>
        PluralRules.Category(CultureInfo.CurrentUICulture, count) == PluralCategory.One ? one : other;
}
