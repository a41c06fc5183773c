namespace Zalralix.Helpers;

using System.Globalization;

/// <summary>The languages the user interface ships in (Global.resx and Global.de.resx) and how they are shown.</summary>
public static class UiCultures
{
    public static IReadOnlyList<string> Supported { get; } = ["en-US", "de-DE"];

    /// <summary>The supported culture of the same language as <paramref name="name"/>; English when none is.</summary>
    public static string Match(string? name)
    {
        var language = string.IsNullOrEmpty(name) ? "" : name.Split('-')[0];
        return Supported.FirstOrDefault(culture => culture.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase) && language.Length > 0)
               ?? Supported[0];
    }

    /// <summary>The language in its own words, e.g. "Deutsch".</summary>
    public static string NativeName(string culture)
    {
        var name = CultureInfo.GetCultureInfo(culture).Parent.NativeName;
        return name.Length == 0 ? culture : char.ToUpper(name[0], CultureInfo.GetCultureInfo(culture)) + name[1..];
    }

    /// <summary>The two-letter badge of a language, e.g. "DE".</summary>
    public static string Badge(string culture) => culture.Split('-')[0].ToUpperInvariant();
}
