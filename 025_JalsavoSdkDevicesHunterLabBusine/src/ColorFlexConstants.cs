namespace Jalsavo.Sdk.Devices.HunterLab.Business;

/// <summary>
/// Timing of the M3AP link and of the port sweep.
/// </summary>
internal static class ColorFlexConstants
{
    /// <summary>Bound on the whole COM port sweep of a scan.</summary>
    public static readonly TimeSpan ScanTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Answer time allowed to a port that may not hold a ColorFlex.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Answer time of plain queries (identity, range, firmware, remote mode).</summary>
    public static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Answer time of standardisation and measurement, which fire the flash.</summary>
    public static readonly TimeSpan FlashTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How often a connected device checks that its port is still present.</summary>
    public static readonly TimeSpan PortWatchInterval = TimeSpan.FromSeconds(2);
}
