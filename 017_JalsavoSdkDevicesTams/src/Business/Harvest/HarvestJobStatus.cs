namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>Lifecycle state of a harvest job.</summary>
public enum HarvestJobStatus
{
    /// <summary>
    /// Running is the only non-terminal state.
    /// </summary>
    Running,
    Completed,
    Failed,
    Cancelled
}
