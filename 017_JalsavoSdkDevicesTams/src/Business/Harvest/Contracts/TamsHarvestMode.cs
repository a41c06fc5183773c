namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

/// <summary>
/// Raw TAMS instrument batch-delete mode values.
/// </summary>
public enum TamsHarvestMode
{
    /// <summary>
    /// Delete requests are refused unless the instrument is in ReadAndDelete mode.
    /// </summary>
    Off,
    ReadOnly,
    ReadAndDelete
}
