using SyriTec;

using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Ioc;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.BlueHaze.Business;

/// <summary>
/// Scans for blue haze detector cameras.
/// </summary>
public class BlueHazeDeviceScanner : DeviceScanner
{
    /// <summary>
    /// Serializes IDS camera API access across the application.
    /// </summary>
    private static readonly Lock CameraListLock = new();
    private readonly IIdsCameraService _idsCameraService;
    private bool _isScanning;

    /// <inheritdoc />
    public override event EventHandler<AvailableDevice> DeviceFound;
    /// <inheritdoc />
    public override event EventHandler<string> DeviceLost;
    /// <inheritdoc />
    public override event EventHandler ClearDeviceList;
    /// <inheritdoc />
    public override event EventHandler<DeviceScanStatus> StatusChanged;
    /// <inheritdoc />
    public override event EventHandler ScanTerminated;

    /// <summary>
    /// Initializes a new scanner using the service registered in the application container.
    /// </summary>
    public BlueHazeDeviceScanner(ILifecycle lifecycle)
        : this(lifecycle, Ioc.Resolve<IIdsCameraService>())
    {
    }

    /// <summary>
    /// Initializes a new scanner with explicitly supplied scanner services.
    /// </summary>
    public BlueHazeDeviceScanner(ILifecycle lifecycle, IIdsCameraService idsCameraService)
    {
        _idsCameraService = idsCameraService;
    }

    /// <inheritdoc />
    protected override Task<bool> StartScanProcess()
    {
        // A second start while a scan is active reports termination and returns false without
        // rescanning or clearing the list.
        if (_isScanning)
        {
            ScanTerminated?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(false);
        }

        // Listeners clear their list before any DeviceFound, so each scan reports a fresh set
        // rather than adding to the previous one.
        ClearDeviceList?.Invoke(this, EventArgs.Empty);
        // The flag stays set after a successful scan until StopScanProcess clears it.
        _isScanning = true;
        StatusChanged?.Invoke(this, DeviceScanStatus.Scanning);

        try
        {
            List<CameraContainer> cameraList;
            // Only the inventory call is held under the shared lock; filtering and event dispatch
            // run after it is released so handlers cannot block other camera access.
            using (CameraListLock.EnterScope())
            {
                cameraList = _idsCameraService.GetAvailableCameras(["USB3", "U3V"]);
            }

            // The display name serves as the reported serial number; names not starting with "BHD"
            // are never reported.
            foreach (CameraContainer camera in CamerasToReport(cameraList, ScanFilter?.SerialNumberFilter))
            {
                DeviceFound?.Invoke(this, new AvailableDevice
                {
                    Discovered = DateTimeOffset.UtcNow,
                    DeviceClass = "blue-haze-detector",
                    SerialNumber = camera.UserName,
                    SerialNumbers = Array.Empty<string>()
                });
            }

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Unable to scan for blue haze detectors.");
            // Resetting the flag before rethrowing lets a later scan start after a failure instead
            // of being rejected as already running.
            _isScanning = false;
            throw;
        }
    }

    /// <inheritdoc />
    protected override Task<bool> StopScanProcess()
    {
        StatusChanged?.Invoke(this, DeviceScanStatus.Completing);
        // Completing and Completed bracket the flag reset, so listeners see Completed only once a
        // new scan may start.
        _isScanning = false;
        StatusChanged?.Invoke(this, DeviceScanStatus.Completed);
        ScanTerminated?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Selects the expected blue-haze IDS devices from an inventory result.
    /// </summary>
    public static IEnumerable<CameraContainer> CamerasToReport(
        IEnumerable<CameraContainer> cameras,
        string? serialNumberFilter)
    {
        // The serial filter is a case-insensitive substring match on the display name, not an
        // exact serial; a null, empty or whitespace filter keeps every detector.
        return cameras.Where(camera =>
            camera.InterfaceType == DriverType.INTERFACE_USB &&
            IsBlueHazeDetector(camera) &&
            (string.IsNullOrWhiteSpace(serialNumberFilter) ||
             camera.UserName.Contains(serialNumberFilter, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Determines whether a camera display name matches the blue-haze detector convention.
    /// </summary>
    public static bool IsBlueHazeDetector(CameraContainer camera)
        => camera.UserName?.StartsWith("BHD", StringComparison.OrdinalIgnoreCase) == true;
}
