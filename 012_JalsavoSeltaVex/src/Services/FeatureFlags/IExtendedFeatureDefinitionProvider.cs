using Microsoft.FeatureManagement;

namespace Jalsavo.SeltaVex.Services.FeatureFlags;

/// <summary>
/// An extended <see cref="IFeatureDefinitionProvider"/> with additional functions for enabling/disabling features through the feature management.
/// </summary>
public interface IExtendedFeatureDefinitionProvider : IFeatureDefinitionProvider
{
    /// <summary>
    /// Sets whether the feature is enabled or not.
    /// </summary>
    /// <param name="featureName">The name of the feature to enable/disable.</param>
    /// <param name="enabled">Whether to enable (true) or disable (false) the feature.</param>
    void SetEnabled(string featureName, bool enabled);
    
    /// <summary>
    /// Gets the status of the specified feature.
    /// </summary>
    /// <param name="featureName">The name of the feature.</param>
    /// <returns>Returns the current status.</returns>
    bool IsEnabled(string featureName);

    /// <summary>
    /// An enumeration of all the features currently available in the feature management system.
    /// </summary>
    IEnumerable<string> FeatureNames { get; }
}
