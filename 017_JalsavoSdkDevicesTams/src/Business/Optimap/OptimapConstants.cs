namespace Jalsavo.Sdk.Devices.Tams.Business.Optimap;

/// <summary>
/// Optimap device identity constants.
/// </summary>
public static class OptimapConstants
{
    /// <summary>Device class of Optimap instruments.</summary>
    public const string DeviceClass = "optimap";

    /// <summary>
    /// Model name carried by Optimap instruments.
    /// </summary>
    public const string ModelName = "Optimap";

    /// <summary>Optimap serials carry the 'OPT' prefix.</summary>
    public const string SerialPrefix = "OPT";
}
