namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities
{
    /// <summary>
    /// The first member is Idle, so a default status is Idle.
    /// </summary>
    public enum DeviceScanStatus
    {
        Idle,
        WarmingUp,
        Scanning,
        Failed,
        Stopping,
        Stopped
    }
}
