namespace Zalralix.Porters;

/// <summary>
/// Plugins declare an API version string; the host loads a plugin only when IsCompatible accepts it
/// against these constants.
/// </summary>
public static class PorterSdkVersion
{
    public const Int32 Major = 1;
    public const Int32 Minor = 1;
    /// <summary>
    /// Bumping Minor keeps older plugins compatible; bumping Major rejects every plugin built
    /// against 1.x.
    /// </summary>
    public static String Current => $"{Major}.{Minor}";
    /// <summary>Whether an API version has this SDK's major version and no newer minor version.</summary>
    public static Boolean IsCompatible(String? apiVersion)
        => apiVersion is not null
           && Version.TryParse(apiVersion.Contains('.') ? apiVersion : apiVersion + ".0", out var v)
           && v.Major == Major
           && v.Minor <= Minor;
}
