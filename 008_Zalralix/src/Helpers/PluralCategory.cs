namespace Zalralix.Helpers;

using Microsoft.Extensions.Localization;

/// <summary>
/// CLDR plural categories.
/// </summary>
public enum PluralCategory { One, Few, Other }
