namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>How much data a harvest fetches per measurement.</summary>
public enum HarvestLevel
{
    /// <summary>
    /// Levels are listed from the least to the most data fetched.
    /// </summary>
    Rows,
    Maps,
    MapsSurface,
    Full
}
