namespace Zalralix.Helpers;

using System;
using System.Globalization;

/// <summary>Where this installation came from. <see cref="Category" /> says which channel the numbers below belong to.</summary>
/// <remarks>The values are written into the source just before the build; a value that was never written still starts with '#' and reads as empty.</remarks>
public static class BuildInfo
{
    // The channel the build was made for.
    private const string CategoryValue = "release";
    // The moment the build was made, in UTC.
    private const string BuildTimeValue = "2026-11-17T16:56:30Z";
    private const string CommitValue = "0678c8";
    private const string BuildNumberValue = "1014";

    /// <summary>
    /// Null when the value was never written or is blank.
    /// </summary>
    public static string Category => Filled(CategoryValue);

    /// <summary>The moment <see cref="Commit" /> was built, or null when no valid moment was written.</summary>
    public static DateTimeOffset? BuildTime =>
        Filled(BuildTimeValue) is { } written
            && DateTimeOffset.TryParse(written, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset moment)
                ? moment
                : null;

    public static string Commit => Filled(CommitValue);

    public static string BuildNumber => Filled(BuildNumberValue);

    /// <summary>The trimmed value, or null when it was never written or is blank.</summary>
    private static string Filled(string value) =>
        value.StartsWith('#') || string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
