namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>Where harvested data is delivered.</summary>
public enum HarvestOutput
{
    /// <summary>
    /// Disk is the default value of this enum.
    /// </summary>
    Disk,
    Stream
}
