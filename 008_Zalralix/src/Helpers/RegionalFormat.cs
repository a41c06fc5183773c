namespace Zalralix.Helpers;

using System.Globalization;

/// <summary>The user's regional format (numbers, dates), captured once at start before the UI language replaces the thread cultures.</summary>
public static class RegionalFormat
{
    public static CultureInfo Culture { get; private set; } = CultureInfo.CurrentCulture;

    public static void Capture(CultureInfo culture) => Culture = culture;
}
