/*
 * Simulates device discovery for a mock TAMS unit without touching hardware. Starting a scan sets
 * a static flag and launches the simulated scan in the background, which reports STARTING then
 * SCANNING, waits about one second and raises DeviceFound twice for the same mock device class,
 * first with an empty serial and then with "second". Stopping reports STOPPING, waits about a
 * second, reports IDLE, then clears the flag and raises ScanTerminated.
 */
namespace Jalsavo.Sdk.Devices.Tams.Business.Mock;

using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Tams.Business;

public class TamsMockDeviceScanner : DeviceScanner {

    private ILifecycle fs;

    private static bool _isScanning;
    /// <summary>
    /// Static, so every scanner instance shares the mock device made by the most recent scan start.
    /// </summary>
    private static TamsMockDevice? _tamsInstance;

    private DeviceScanStatus _status;

    public TamsMockDeviceScanner(ILifecycle lifecycle) {
        fs = lifecycle;
    }

    public override event EventHandler<AvailableDevice>? DeviceFound;

    public override event EventHandler? ClearDeviceList;

    public override event EventHandler<string>? DeviceLost;

    /// <summary>
    ///     Status changed eventhandler concrete implementation.
    /// </summary>
    public override event EventHandler<DeviceScanStatus>? StatusChanged;

    /// <summary>
    ///     Scan terminated event handler implementation.
    /// </summary>
    public override event EventHandler? ScanTerminated;

    private void UpdateStatus(DeviceScanStatus status) {
        _status = status;
        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Returns true before the simulated discovery finishes, so DeviceFound events arrive roughly a
    /// second after this call has completed.
    /// </summary>
    protected override Task<bool> StartScanProcess() {
        _isScanning = true;

        AsyncHelper.RunAndForget(StartScanImplementation());

        return Task.FromResult(true);
    }

    protected override async Task<bool> StopScanProcess() {
        try {
            return await StopScanImplementation();
        } catch (Exception) {
            throw;
        } finally {
            _isScanning = false;
            ScanTerminated?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task<bool> StartScanImplementation() {
        UpdateStatus(DeviceScanStatus.STARTING);

        _tamsInstance = new TamsMockDevice(fs) {
            DeviceClass = "tams-mock", SerialNumber = "", SerialNumbers = Array.Empty<string>()
        };

        UpdateStatus(DeviceScanStatus.SCANNING);

        // Stands in for discovery time, so subscribers see SCANNING for about a second before any
        // device appears.
        await Task.Delay(1000);

        // Build the list of possible found devices
        var found_device = new AvailableDevice() {
            Discovered = DateTime.UtcNow,
            DeviceClass = _tamsInstance.DeviceClass,
            SerialNumber = _tamsInstance.SerialNumber,
            SerialNumbers = Array.Empty<string>(),
        };

        // and raise it to the world.
        DeviceFound?.Invoke(this, found_device);

        // Build the list of possible found devices
        var found_device_2 = new AvailableDevice() {
            Discovered = DateTime.UtcNow,
            DeviceClass = _tamsInstance.DeviceClass,
            SerialNumber = "second",
            SerialNumbers = Array.Empty<string>(),
        };

        // and raise it to the world.
        DeviceFound?.Invoke(this, found_device_2);

        // Status stays SCANNING after both reports; only stopping moves it to STOPPING and IDLE.
        return true;
    }

    private async Task<bool> StopScanImplementation() {
        UpdateStatus(DeviceScanStatus.STOPPING);

        await Task.Delay(1000);

        UpdateStatus(DeviceScanStatus.IDLE);

        return true;

    }

}
