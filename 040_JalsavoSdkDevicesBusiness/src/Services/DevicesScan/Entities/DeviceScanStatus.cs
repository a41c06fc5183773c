/*
 * Scan states with no explicit values, numbered from 0 in order of declaration, so Idle is 0.
 */
namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities
{
    public enum DeviceScanStatus
    {
        Idle,
        WarmingUp,
        Scanning,
        Failed,
        Stopping,
        Stopped,

        // Further states the drivers report.
        Found,
        Terminated,
        Aborted,
        Aborting,
        Completed,
        Completing,
        Finalizing,
        Running,
        Started,
        Starting,
        Initializing,
        NotScanning,
        Discovery,
        /// <summary>
        /// IDLE, SCANNING, STARTING and STOPPING are separate members. For example, Idle is 0 while
        /// IDLE is 19, so a comparison by value never treats them as equal.
        /// </summary>
        IDLE,
        SCANNING,
        STARTING,
        STOPPING,
        ScanningProcess,
        Searching,
        WaitingForScanStart,
        InProgress,
        StopInProgress,
        DISCOVERING_DEVICES,
        SCAN_COMPLETED,
        SCAN_IN_PROGRESS,
        STOPPING_SCAN,
        Succeeded
    }
}
