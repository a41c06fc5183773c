namespace Jalsavo.SeltaVex.Services.FeatureFlags;

/// <summary>
/// Defines a simple feature flag service for enabling/disabling features.
/// </summary>
public interface IFeatureFlagService
{
    /// <summary>
    /// Returns whether a feature flag is enabled.
    /// </summary>
    /// <param name="featureName">The name of the feature flag.</param>
    /// <returns>Returns whether the feature is enabled.</returns>
    bool IsEnabled(string featureName);

    /// <summary>
    /// Sets whether a feature flag is enabled.
    /// </summary>
    /// <param name="featureName">The name of the feature flag.</param>
    /// <param name="enabled">Whether to enable or disable the feature flag.</param>
    void SetEnabled(string featureName, bool enabled);

    /// <summary>
    /// Returns the list of supported feature flags.
    /// </summary>
    /// <returns>Returns an enumeration of all the supported feature flags.</returns>
    IEnumerable<string> GetFeatures();
}
