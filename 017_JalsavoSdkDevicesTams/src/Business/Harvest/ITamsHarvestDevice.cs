namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// Tams harvest capability surface: gives access to the harvest commands of a device.
/// </summary>
public interface ITamsHarvestDevice
{
    /// <summary>
    /// Returns the harvest command set of this device.
    /// </summary>
    TamsHarvestCommands GetHarvestCommands();
}
