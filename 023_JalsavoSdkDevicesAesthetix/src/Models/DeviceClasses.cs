namespace Jalsavo.Sdk.Devices.Aesthetix.Models;

/// <summary>
/// These strings are matched during meter discovery; changing them breaks device lookup.
/// </summary>
public static class DeviceClasses
{
    #region Constants

    /// <summary>
    /// Aesthetix device class name for MeterDiscovery
    /// </summary>
    public const string Aesthetix = "aesthetix";

    /// <summary>
    /// Aido device class name for meterDiscovery
    /// </summary>
    public const string Aido = "aido";

    #endregion
}
