using System;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.HunterLab.Business.Mock;

/// <summary>
/// Stands in for the ColorFlex scanner when no instrument is wanted or wired up. It always announces the same instrument
/// after a short delay, so the device-found event behaves as it does against the real hardware.
/// </summary>
public sealed class MockColorFlexDeviceScanner(ILifecycle lifecycle) : DeviceScanner(lifecycle)
{
    /// <summary>
    /// Public so the same serial number can be found or matched elsewhere; the mock device takes
    /// its serial number from what the scanner announces.
    /// </summary>
    public const string SerialNumber = "CFL2-MOCK-001";

    /// <summary>
    /// Static, so a second scanner instance is refused while any instance is scanning.
    /// </summary>
    private static bool _isScanning;

    public override event EventHandler<AvailableDevice>? DeviceFound;
    public override event EventHandler<string>? DeviceLost;
    public override event EventHandler? ClearDeviceList;
    public override event EventHandler<DeviceScanStatus>? StatusChanged;
    public override event EventHandler? ScanTerminated;

    protected override Task<bool> StartScanProcess()
    {
        if (_isScanning)
        {
            // A scan already running is not restarted; false reports that this call started
            // nothing.
            return Task.FromResult(false);
        }
        _isScanning = true;
        // Started without awaiting, so the caller returns at once and the found event arrives
        // later, as with hardware.
        AsyncHelper.RunAndForget(StartScanImplementation());
        return Task.FromResult(true);
    }

    protected override Task<bool> StopScanProcess()
    {
        // Clearing the flag lets a later scan start; a scan already past its delay still announces
        // the device.
        _isScanning = false;
        StatusChanged?.Invoke(this, DeviceScanStatus.Completed);
        ScanTerminated?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }

    private async Task StartScanImplementation()
    {
        StatusChanged?.Invoke(this, DeviceScanStatus.WaitingForScanStart);
        // The list is cleared before the announcement so a repeated scan shows the instrument
        // once, not twice.
        ClearDeviceList?.Invoke(this, EventArgs.Empty);

        // A pause so the scan has something to report, the way a port is opened and its identification answered on the real hardware.
        await Task.Delay(500);
        StatusChanged?.Invoke(this, DeviceScanStatus.ScanningProcess);

        var instrument = new AvailableDevice
        {
            Discovered = DateTimeOffset.UtcNow,
            DeviceClass = "colorflex-l2-mock",
            SerialNumber = SerialNumber,
            SerialNumbers = [SerialNumber],
            ModelName = MockColorFlexDevice.ModelName45To0,
            FirmwareVersion = MockColorFlexDevice.Firmware,
        };
        DeviceFound?.Invoke(this, instrument);
        RLog.Info("MockColorFlexDeviceScanner emitted device {Serial}.", instrument.SerialNumber);
    }
}
