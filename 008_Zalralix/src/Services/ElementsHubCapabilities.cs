namespace Zalralix.Services;

/// <summary>
/// The feature names the Zalralix app expects the Elements Hub it connects to
/// to offer.
/// </summary>
public static class ElementsHubCapabilities
{
    /// <summary>
    /// Background harvesting.
    /// </summary>
    public const string Harvest = "harvest";

    /// <summary>
    /// Triggering an instrument to take a measurement.
    /// </summary>
    public const string InstrumentTrigger = "instrumentTrigger";

    /// <summary>
    /// Reporting the current tare state.
    /// </summary>
    public const string TareStatus = "tareStatus";

    /// <summary>
    /// A Device Class's configuration file.
    /// </summary>
    public const string ConfigurationFile = "configurationFile";

    /// <summary>
    /// The instrument's live image.
    /// </summary>
    public const string LiveImage = "liveImage";

    /// <summary>
    /// The instrument's live measurement readout.
    /// </summary>
    public const string LiveReadout = "liveReadout";
}
