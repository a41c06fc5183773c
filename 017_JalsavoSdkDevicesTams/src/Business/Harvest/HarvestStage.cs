namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>Stage a harvest job is currently in.</summary>
public enum HarvestStage
{
    /// <summary>
    /// Stages are declared in the order a job passes through them.
    /// </summary>
    Setup,
    Rows,
    Download,
    Verify,
    Export
}
