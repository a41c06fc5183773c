/*
 * Discovers cameras for the id-inline, id-mini and id-mock device classes and raises DeviceFound
 * for each. StartScanProcess rejects overlapping scans through a static flag, clears the device
 * list, then runs StartScanImplementation. That method keeps only the camera service's cameras
 * whose interface type matches the one chosen from the filter's device class. StopScanProcess
 * publishes stopping and completed statuses, then always clears the flag and raises
 * ScanTerminated.
 */
using System;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using SyriTec;
using Console = System.Console;

namespace Jalsavo.Sdk.Devices.Id.Business;

public class IdDeviceScanner : DeviceScanner
{
    /// <summary>
    /// Static, so a scan running on any instance blocks StartScanProcess on every other instance.
    /// </summary>
    private static bool _isScanning;

    private readonly IIdsCameraService _idsCameraService = Ioc.Resolve<IIdsCameraService>();
    private readonly ILifecycle _lifecycle;

    public IdDeviceScanner(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    public override event EventHandler<AvailableDevice> DeviceFound;
    public override event EventHandler<string> DeviceLost;
    public override event EventHandler ClearDeviceList;
    public override event EventHandler<DeviceScanStatus> StatusChanged;
    public override event EventHandler ScanTerminated;

    private void UpdateStatus(DeviceScanStatus status)
    {
        StatusChanged?.Invoke(this, status);
    }

    protected override async Task<bool> StartScanProcess()
    {
        Console.WriteLine("IdInlineDeviceScanner.StartScanProcess");

        // A second start raises ScanTerminated before throwing, and leaves the running scan's flag
        // untouched.
        if (_isScanning)
        {
            ScanTerminated?.Invoke(this, EventArgs.Empty);
            throw new DeviceScanException("E13UnableToStartMultipleScans",
                "Multiple instances of Id Inline scans are not allowed.", ExceptionCategory.Warning);
        }

        ClearDeviceList?.Invoke(this, EventArgs.Empty);

        // Set before the await so a start arriving while discovery is in progress is rejected.
        _isScanning = true;
        try
        {
            // A false result (discovery failed and was written to the console) clears the flag
            // without throwing.
            _isScanning = await StartScanImplementation();

            return _isScanning;
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Unable to start the device scan.");
            _isScanning = false;
            throw;
        }
    }

    protected override async Task<bool> StopScanProcess()
    {
        try
        {
            return await StopScanImplementation();
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            // Runs whether the stop succeeds or throws, so the flag never stays set after a stop.
            _isScanning = false;
            ScanTerminated?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task<bool> StartScanImplementation()
    {
        UpdateStatus(DeviceScanStatus.SCAN_IN_PROGRESS);
        try
        {
            RLog.Info("Finding Id Inline devices...");
            UpdateStatus(DeviceScanStatus.DISCOVERING_DEVICES);

            var availableCameras = _idsCameraService.GetAvailableCameras(null);

            // A null filter or an unknown class falls back to FRONT_END_BOARD; for example
            // "id-mock" also selects front-end cameras.
            var driverType = ScanFilter?.DeviceClass switch
            {
                "id-inline" => DriverType.FRONT_END_BOARD,
                "id-mini" => DriverType.USB3_VISION,
                _ => DriverType.FRONT_END_BOARD
            };

            foreach (var camera in availableCameras)
                if (camera.InterfaceType == driverType)
                {
                    // A serial number filter replaces each camera's user name, so all matches then
                    // report that same serial.
                    var serial = ScanFilter.SerialNumberFilter ?? camera.UserName;
                    var discovered = new AvailableDevice
                    {
                        Discovered = DateTimeOffset.UtcNow,
                        DeviceClass = ScanFilter.DeviceClass,
                        SerialNumber = serial,
                        SerialNumbers = Array.Empty<string>()
                    };
                    DeviceFound?.Invoke(this, discovered);
                }

            // The mock device is reported in addition to any matching cameras, without consulting
            // the camera service.
            if (ScanFilter?.DeviceClass == "id-mock")
            {
                const string mockSerial = "Id Mock Device";
                var discovered = new AvailableDevice
                {
                    Discovered = DateTimeOffset.UtcNow,
                    DeviceClass = ScanFilter.DeviceClass,
                    SerialNumber = mockSerial,
                    SerialNumbers = Array.Empty<string>()
                };
                DeviceFound?.Invoke(this, discovered);
            }

            return true;
        }
        catch (Exception e)
        {
            // Errors are swallowed here; the caller sees only the false result.
            Console.WriteLine(e);
            return false;
        }
    }

    private Task<bool> StopScanImplementation()
    {
        // Stopping does no camera work, so both statuses are raised back to back.
        UpdateStatus(DeviceScanStatus.STOPPING_SCAN);
        UpdateStatus(DeviceScanStatus.SCAN_COMPLETED);
        _isScanning = false;
        return Task.FromResult(true);
    }
}
