namespace Zalralix.Services.Analysis;

/// <summary>
/// Identifies metrics the Colour Difference extension produces.
/// </summary>
public static class ColourDifferenceIds
{
    /// <summary>The extension these result metrics belong to.</summary>
    public const string ExtensionId = "jalsavo.colour.difference";

    /// <summary>The prefix the results' metric identifiers carry.</summary>
    public const string MetricIdPrefix = "Dif_";

    /// <summary>True when <paramref name="metricId"/> is one of the result metrics.</summary>
    public static bool IsDifference(string? metricId) => metricId?.StartsWith(MetricIdPrefix, StringComparison.Ordinal) ?? false;
}
