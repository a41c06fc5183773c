using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Business.Entities;

public abstract class DeviceScanner : IDeviceScanner
{
    public string ScanIdentifier { get; private set; } = string.Empty;
    protected ScanFilter? ScanFilter { get; private set; }

    /// <summary>
    /// The lifecycle passed by DevicesScanFactory; null for scanners built without it.
    /// </summary>
    protected ILifecycle? Lifecycle { get; }

    protected DeviceScanner()
    {
    }

    protected DeviceScanner(ILifecycle lifecycle)
    {
        Lifecycle = lifecycle;
    }

    /// <summary>
    /// The identifier and filter are stored before StartScanProcess runs so implementations can
    /// read them. StopScan does not clear them.
    /// </summary>
    public Task<bool> StartScan(string scanIdentifier, ScanFilter newScanScanFilter)
    {
        ScanIdentifier = scanIdentifier;
        ScanFilter = newScanScanFilter;
        return StartScanProcess();
    }
        
    public Task<bool> StopScan()
    {
        return StopScanProcess();
    }
    
    public abstract event EventHandler<AvailableDevice>? DeviceFound;
    public abstract event EventHandler<string>? DeviceLost;
    public abstract event EventHandler? ClearDeviceList;
    public abstract event EventHandler<DeviceScanStatus>? StatusChanged;
    public abstract event EventHandler? ScanTerminated;
    
    /// <summary>
    /// Reports progress of the scan through the <see cref="ProgressChanged"/> event.
    /// </summary>
    /// <param name="value">The progress value, if known.</param>
    /// <param name="label">A label describing the current phase of the scan.</param>
    protected void ReportProgress(double? value, string label)
    {
        // A null value means progress that cannot be quantified. Handlers run synchronously on the
        // reporting thread.
        ProgressChanged?.Invoke(this, new DeviceScanProgress(value, label));
    }

    /// <summary>
    /// Reports a failure during the scan through the <see cref="ScanFailed"/> event.
    /// </summary>
    protected void ReportFailure(string errorCode, string message)
    {
        // This only raises the event. Stopping the scan is left to the caller.
        ScanFailed?.Invoke(this, new DeviceScanFailure(errorCode, message));
    }

    public event EventHandler<DeviceScanProgress>? ProgressChanged;
    public event EventHandler<DeviceScanFailure>? ScanFailed;
    
    protected abstract Task<bool> StartScanProcess();
    protected abstract Task<bool> StopScanProcess();
}
