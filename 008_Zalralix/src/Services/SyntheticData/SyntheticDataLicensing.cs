namespace Zalralix.Services.SyntheticData;

/// <summary>
/// Gates the ability to <c>generate</c> synthetic data: generation is refused unless the
/// feature is licensed.
///
/// The identifier is the one the licence recognises for the Synthetic Data feature, resolved
/// against the store by
/// <see cref="Zalralix.Services.ILicenceManagerService.IsFeatureLicensed(string)"/>.
/// </summary>
public static class SyntheticDataLicensing
{
    /// <summary>The Synthetic Data feature's licence id.</summary>
    public const string FeatureId = "92c4c839-30e2-422b-ada5-a6a8e3be92d8";

    /// <summary>
    /// Whether this installation may generate synthetic data.
    /// </summary>
    public static Task<bool> IsAvailable(ILicenceManagerService licences) => licences.IsFeatureLicensed(FeatureId);
}
