namespace Zalralix.Services.Ai.Analysis;

/// <summary>
/// Where in a project's data the asked-about measurements live.
/// </summary>
/// <param name="BundleId">The project — one pulled bundle's id.</param>
/// <param name="MeasurementIds">
/// The measurements the user chose, or null when they chose none and the whole bundle stands — the same contract
/// <see cref="Statistics.StatisticsBroadcaster" /> runs under.
/// </param>
/// <param name="FilterField">And whose <paramref name="FilterEquals" /> they set on one metadata field, or null.</param>
/// <param name="FilterEquals">The comparison <paramref name="FilterField" /> must satisfy.</param>
public sealed record AnalysisScope(
    string BundleId,
    IReadOnlyList<string>? MeasurementIds = null,
    string? FilterField = null,
    string? FilterEquals = null
)
{
    /// <summary>What this scope covers, for the panel and the prompt — the scope, not the numbers.</summary>
    public string Describe(int count) =>
        (MeasurementIds is { Count: > 0 } ? $"{count} chosen measurements" : $"{count} measurements")
        + (string.IsNullOrWhiteSpace(FilterField) ? string.Empty : $" where {FilterField} = {FilterEquals}");
} // AnalysisScope
