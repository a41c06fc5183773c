/*
 * Reports a single fake device per scan. Starting sets the status to Running and raises
 * DeviceFound with a fixed serial. Stopping sets the status to Succeeded and raises
 * ScanTerminated. Both steps report success at once.
 */
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Id.Business.Mock;

public class IdInlineMockDeviceScanner : DeviceScanner
{
    public const string DeviceClass = "id-inline-mock";

    public override event EventHandler<AvailableDevice>? DeviceFound;
    public override event EventHandler<string>? DeviceLost;
    public override event EventHandler? ClearDeviceList;
    public override event EventHandler<DeviceScanStatus>? StatusChanged;
    public override event EventHandler? ScanTerminated;

    public IdInlineMockDeviceScanner(ILifecycle lifecycle)
    {
    }

    private void UpdateStatus(DeviceScanStatus status) => StatusChanged?.Invoke(this, status);

    protected override Task<bool> StartScanProcess()
    {
        UpdateStatus(DeviceScanStatus.Running);

        var device = new AvailableDevice
        {
            Discovered = DateTime.UtcNow,
            DeviceClass = ScanFilter?.DeviceClass ?? DeviceClass,
            SerialNumber = "12345",
            SerialNumbers = Array.Empty<string>()
        };

        DeviceFound?.Invoke(this, device);
        return Task.FromResult(true);
    }

    protected override Task<bool> StopScanProcess()
    {
        UpdateStatus(DeviceScanStatus.Succeeded);
        ScanTerminated?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }
}
