/*
 * Simulates device discovery without hardware: starting a scan launches a fire-and-forget task
 * that reports Scanning, clears the device list, waits half a second, reports Completed and then
 * raises DeviceFound with one fake device carrying a fixed serial. A static flag blocks
 * overlapping starts, and stopping clears it and raises Aborted and ScanTerminated.
 */
using System;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business.Mock;

/// <summary>
/// Mock device scanner that emits a single fake CM25 spectrophotometer after a short delay.
/// Used for running the app without physical hardware.
/// </summary>
public sealed class MockSpectrophotometerDeviceScanner : DeviceScanner
{
    public const string SerialNumber = "CM25-MOCK-001";

    public MockSpectrophotometerDeviceScanner(ILifecycle lifecycle) : base(lifecycle)
    {
    }

    public override event EventHandler<AvailableDevice>? DeviceFound;
    public override event EventHandler<string>? DeviceLost;
    public override event EventHandler? ClearDeviceList;
    public override event EventHandler<DeviceScanStatus>? StatusChanged;
    public override event EventHandler? ScanTerminated;

    /// <summary>
    /// Static, so shared by every instance: while set, any start returns false until
    /// StopScanProcess clears it.
    /// </summary>
    private static bool _isScanning = false;

    protected override Task<bool> StartScanProcess()
    {
        if (_isScanning)
        {
            return Task.FromResult(false);
        }

        _isScanning = true;

        // Not awaited, so the caller gets true at once and the events arrive later from the
        // background task.
        AsyncHelper.RunAndForget(StartScanImplementation());
        return Task.FromResult(true);
    }

    protected override Task<bool> StopScanProcess()
    {
        _isScanning = false;
        StatusChanged?.Invoke(this, DeviceScanStatus.Aborted);
        ScanTerminated?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }

    private async Task StartScanImplementation()
    {
        StatusChanged?.Invoke(this, DeviceScanStatus.Scanning);

        ClearDeviceList?.Invoke(this, EventArgs.Empty);

        await Task.Delay(500);

        // Completed is raised before DeviceFound, so listeners see the finished status ahead of
        // the device.
        StatusChanged?.Invoke(this, DeviceScanStatus.Completed);

        var mockDevice = new AvailableDevice
        {
            Discovered = DateTimeOffset.UtcNow,
            DeviceClass = "spectrophotometer-mock",
            SerialNumber = SerialNumber,
            SerialNumbers = [SerialNumber]
        };

        DeviceFound?.Invoke(this, mockDevice);
        RLog.Info("MockSpectrophotometerDeviceScanner emitted device {Serial}.", mockDevice.SerialNumber);
    }
}
