using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan;

/// <summary>
/// Scans with the scanners of all registered device classes, for a scan that names no class.
/// The found and lost devices of every scanner are reported as this scanner's own. A driver
/// that fails to start or fails later is logged and the others go on.
/// </summary>
internal sealed class AllDevicesScanner(IReadOnlyCollection<string> classNames, Func<string, IDeviceScanner> createScanner) : DeviceScanner
{
    private readonly List<IDeviceScanner> _scanners = [];
    private int _running;

    public override event EventHandler<AvailableDevice>? DeviceFound;
    public override event EventHandler<string>? DeviceLost;
    public override event EventHandler? ClearDeviceList;
    public override event EventHandler<DeviceScanStatus>? StatusChanged;
    public override event EventHandler? ScanTerminated;

    protected override async Task<bool> StartScanProcess()
    {
        foreach (var className in classNames)
        {
            // Counted before starting, so a scanner that ends while starting cannot end the scan
            // of all early.
            Interlocked.Increment(ref _running);
            try
            {
                var scanner = createScanner(className);
                scanner.DeviceFound += (_, device) => DeviceFound?.Invoke(this, device);
                scanner.DeviceLost += (_, identifier) => DeviceLost?.Invoke(this, identifier);
                scanner.ClearDeviceList += (_, _) => ClearDeviceList?.Invoke(this, EventArgs.Empty);
                scanner.ScanFailed += (_, failure) => RLog.Warning("Scan of {DeviceClass} failed: {ErrorCode} {Message}", className, failure.ErrorCode, failure.Message);
                scanner.ScanTerminated += (_, _) => ScannerEnded();

                if (await scanner.StartScan(ScanIdentifier, ScanFilter! with { DeviceClass = className }))
                {
                    _scanners.Add(scanner);
                    continue;
                }
            }
            catch (Exception exception)
            {
                RLog.Warning(exception, "Scan of {DeviceClass} could not be started.", className);
            }

            Interlocked.Decrement(ref _running);
        }

        if (_scanners.Count == 0)
        {
            return false;
        }

        StatusChanged?.Invoke(this, DeviceScanStatus.Scanning);
        return true;
    }

    protected override async Task<bool> StopScanProcess()
    {
        foreach (var scanner in _scanners)
        {
            try
            {
                await scanner.StopScan();
            }
            catch (Exception exception)
            {
                RLog.Warning(exception, "Scanner {ScanIdentifier} could not be stopped.", ScanIdentifier);
            }
        }

        StatusChanged?.Invoke(this, DeviceScanStatus.Stopped);
        return true;
    }

    private void ScannerEnded()
    {
        // The scan of all ends with its last scanner.
        if (Interlocked.Decrement(ref _running) == 0)
        {
            ScanTerminated?.Invoke(this, EventArgs.Empty);
        }
    }
}
