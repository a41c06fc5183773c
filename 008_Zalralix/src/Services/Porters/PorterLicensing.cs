namespace Zalralix.Services.Porters;

/// <summary>
/// Gates user porter projects: they are built and used only when a valid feature licence names
/// the Porters feature, resolved by <see cref="ILicenceManagerService.IsFeatureLicensed(string)"/>.
/// </summary>
public static class PorterLicensing
{
    /// <summary>The target id a licence names for the Porters feature.</summary>
    public const string FeatureId = "porters";

    public static Task<bool> IsAvailable(ILicenceManagerService licences) => licences.IsFeatureLicensed(FeatureId);
}
