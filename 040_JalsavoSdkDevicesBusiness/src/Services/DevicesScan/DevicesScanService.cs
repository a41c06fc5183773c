using System.Collections.Immutable;
using AutomaticInterface;
using Jalsavo.SeltaVex.Events;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Lifecycle;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesScan;

[GenerateAutomaticInterface]
public class DevicesScanService : IDevicesScanService
{
    private readonly DevicesScanFactory _devicesScanFactory;
    private readonly IDevicesService _deviceService;
    private readonly TimeProvider _timeProvider;

    public DevicesScanService(ILifecycleService lifecycleService, IDevicesService deviceService, TimeProvider? timeProvider = null)
    {
        _deviceService = deviceService;
        // FailedOn and the retention checks read this clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _devicesScanFactory = new DevicesScanFactory(lifecycleService);

        lifecycleService.Initialize += (_, _) => InitializeService();
        lifecycleService.Shutdown += (_, _) => ShutdownService();
    }

    /// <summary>
    /// How long a failed scan is retained before being discarded.
    /// </summary>
    public static readonly TimeSpan FailedScanRetention = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The currently open scans.
    /// </summary>
    private ImmutableDictionary<string, ActiveDeviceScan> _activeScans = ImmutableDictionary<string, ActiveDeviceScan>.Empty;

    /// <summary>
    /// Is called to initialize this service.
    /// </summary>
    public Task InitializeService()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Is called to shutdown this service.
    /// </summary>
    public async Task<bool> ShutdownService()
    {
        // Stop all running scans.
        var activeScans = GetActiveScans();
        // GetActiveScans returns a list copy, so StopScan removing entries does not affect this
        // loop. A scan that fails to stop is logged and the loop goes on to the next one.
        foreach (var scan in activeScans)
        {
            try
            {
                await StopScan(scan.Identifier);
            }
            catch (Exception exception)
            {
                RLog.Error(exception, "Unable to stop scan.");
            }
        }

        // This also drops scans whose StopScan threw and were left in the dictionary.
        _activeScans = ImmutableDictionary<string, ActiveDeviceScan>.Empty;

        return true;
    }

    /// <inheritdoc />
    public void RegisterDeviceScanner<TDevice>(string className)
        where TDevice : IDeviceScanner
    {
        _devicesScanFactory.Register<TDevice>(className);
    }

    /// <inheritdoc />
    public IReadOnlyCollection<string> GetRegisteredDeviceClasses()
    {
        return _devicesScanFactory.GetRegisteredClassNames();
    }

    /// <summary>
    /// Starts a new scan.
    /// </summary>
    public async Task<ActiveDeviceScan> StartScan(StartScanRequest request)
    {
        PurgeExpiredFailedScans();

        var scanner = _devicesScanFactory.CreateScanner(request.DeviceClass);

        // Handlers are attached before StartScan so that status, progress or device events raised
        // while starting are not missed.
        RegisterScannerEvents(scanner);

        var newScan = new ActiveDeviceScan
        {
            ScanFilter = new ScanFilter
            {
                DeviceClass = request.DeviceClass,
                SerialNumberFilter = request.SerialNumberFilter,
                IpAddressFilter = request.IpAddressFilter
            },
            Status = DeviceScanStatus.Idle,
            DeviceScanner = scanner
        };

        // The scan has to be in the dictionary before the scanner starts. Scanner events and
        // MarkFailed look it up by identifier, and anything raised during start would otherwise be
        // ignored.
        _activeScans = _activeScans.Add(newScan.Identifier, newScan);

        RLog.Info("Scan {ScanIdentifier} started.", newScan.Identifier);

        bool result;

        try
        {
            result = await scanner.StartScan(newScan.Identifier, newScan.ScanFilter);
        }
        catch (DeviceException deviceException)
        {
            // The failed scan stays listed for the retention window so its error can be reported,
            // and the exception still reaches the caller.
            MarkFailed(newScan.Identifier, deviceException.ErrorCode, deviceException.Message);
            throw;
        }
        catch (Exception exception)
        {
            // Exceptions without their own code are recorded under the generic scan-start error
            // number.
            MarkFailed(newScan.Identifier, DeviceSdkErrorCodes.E71ScanStartFailed.ExtractErrorNumber(), exception.Message);
            throw;
        }

        // When the scanner declines to start, the scan is dropped and no longer tracked. The
        // caller still gets the initial Idle snapshot.
        if (!result)
        {
            UnregisterScannerEvents(scanner);
            _activeScans = _activeScans.Remove(newScan.Identifier);
            return newScan;
        }

        // Events may already have updated the stored scan, so the current entry is returned. The
        // local snapshot is returned instead if ScanTerminated removed the scan during start.
        return GetScan(newScan.Identifier) ?? newScan;
    }

    private void RegisterScannerEvents(IDeviceScanner scanner)
    {
        scanner.StatusChanged += ScannerStatusChanged;
        scanner.DeviceFound += ScannerDeviceFound;
        scanner.DeviceLost += ScannerDeviceLost;
        scanner.ClearDeviceList += ScannerClearDeviceList;
        scanner.ScanTerminated += ScannerScanTerminated;
        scanner.ProgressChanged += ScannerProgressChanged;
        scanner.ScanFailed += ScannerScanFailed;
    }

    private void UnregisterScannerEvents(IDeviceScanner scanner)
    {
        scanner.StatusChanged -= ScannerStatusChanged;
        scanner.DeviceFound -= ScannerDeviceFound;
        scanner.DeviceLost -= ScannerDeviceLost;
        scanner.ClearDeviceList -= ScannerClearDeviceList;
        scanner.ScanTerminated -= ScannerScanTerminated;
        scanner.ProgressChanged -= ScannerProgressChanged;
        scanner.ScanFailed -= ScannerScanFailed;
    }

    /// <summary>
    /// Stops the running scan.
    /// </summary>
    public async Task<ActiveDeviceScan?> StopScan(string identifier)
    {
        var scan = _activeScans.GetValueOrDefault(identifier);
        if (scan == null)
        {
            return null;
        }

        if (scan.Status == DeviceScanStatus.Failed)
        {
            // The scan has failed, but is still being kept around.
            // Remove it from the list and stop the scanner.

            try
            {
                // Failures are only logged, so a failed scan is always removed. Its handlers were
                // already detached by MarkFailed, and detaching again has no effect.
                await scan.DeviceScanner.StopScan();
            }
            catch (Exception exception)
            {
                RLog.Error(exception, "Unable to stop the scanner of failed scan {ScanIdentifier}.", scan.Identifier);
            }

            _activeScans = _activeScans.Remove(scan.Identifier);

            UnregisterScannerEvents(scan.DeviceScanner);

            RLog.Info("Failed scan {ScanIdentifier} removed.", scan.Identifier);
            return scan;
        }

        // Here a StopScan exception propagates and the entry stays in the dictionary unless
        // ScanTerminated already removed it. Handlers are detached either way.
        try
        {
            // Handlers are still attached here, so ScanTerminated may fire during this call and
            // remove the scan.
            await scan.DeviceScanner.StopScan();

            // If the scanner removed itself in its ScanTerminated event,
            // the scan is already gone.
            if (_activeScans.ContainsKey(scan.Identifier))
            {
                _activeScans = _activeScans.Remove(scan.Identifier);
                RLog.Info("Scan {ScanIdentifier} stopped and removed.", scan.Identifier);
            }

            return scan;
        }
        finally
        {
            UnregisterScannerEvents(scan.DeviceScanner);
        }
    }

    /// <summary>
    /// A device has been found.
    /// </summary>
    private void ScannerDeviceFound(object? sender, AvailableDevice availableDevice)
    {
        var scan = GetScanFromScanner(sender as IDeviceScanner);
        if (scan != null)
        {
            AddFoundDevice(scan.Identifier, availableDevice);
        }
    }

    /// <summary>
    /// A device has been lost.
    /// </summary>
    private void ScannerDeviceLost(object? sender, string identifier)
    {
        var scan = GetScanFromScanner(sender as IDeviceScanner);
        if (scan != null)
        {
            RemoveFoundDevice(scan.Identifier, identifier);
        }
    }

    /// <summary>
    /// The list of available devices must be cleared.
    /// </summary>
    private void ScannerClearDeviceList(object? sender, EventArgs e)
    {
        var scan = GetScanFromScanner(sender as IDeviceScanner);
        if (scan == null)
        {
            return;
        }

        RLog.Info("Clearing available device list for scan {ScanIdentifier} ({DeviceClass}).", scan.Identifier, scan.ScanFilter.DeviceClass);

        // Clear the list of found devices of this scan.
        var newScan = scan with { FoundDevices = ImmutableList<string>.Empty };
        _activeScans = _activeScans.SetItem(scan.Identifier, newScan);

        // Removing the devices from the common list of available devices.
        var availableDevices = _deviceService.GetAvailableDevices().Where(device => string.Equals(device.DeviceClass, scan.ScanFilter.DeviceClass, StringComparison.OrdinalIgnoreCase));
        // Matching is by device class, ignoring case, so devices of that class found by other
        // scans are removed from the common list too.
        foreach (var availableDevice in availableDevices)
        {
            _deviceService.RemoveAvailableDevice(availableDevice.Identifier);
        }
    }

    /// <summary>
    /// The status of a scan has changed.
    /// </summary>
    private void ScannerStatusChanged(object? sender, DeviceScanStatus status)
    {
        var scan = GetScanFromScanner(sender as IDeviceScanner);
        if (scan == null)
        {
            return;
        }

        if (scan.Status == DeviceScanStatus.Failed)
        {
            // A failed scan stays failed, regardless of the scanner's later status changes.
            return;
        }

        _activeScans = _activeScans.SetItem(scan.Identifier, scan with { Status = status });
    }

    /// <summary>
    /// The progress of a scan has changed.
    /// </summary>
    private void ScannerProgressChanged(object? sender, DeviceScanProgress progress)
    {
        var scan = GetScanFromScanner(sender as IDeviceScanner);
        if (scan == null || scan.Status == DeviceScanStatus.Failed)
        {
            return;
        }

        // A missing value or label keeps the previous one. If the stored progress is null, any new
        // value is accepted. For example, stored 0.6 with new 0.4 stays 0.6, and stored 0.6 with
        // new null stays 0.6.
        var newProgress = progress.Value ?? scan.Progress;
        if (newProgress != null && scan.Progress != null && newProgress.Value < scan.Progress.Value)
        {
            // The progress never goes backwards.
            newProgress = scan.Progress;
        }

        _activeScans = _activeScans.SetItem(scan.Identifier, scan with
        {
            Progress = newProgress,
            ProgressLabel = progress.Label ?? scan.ProgressLabel
        });
    }

    /// <summary>
    /// A scan has failed.
    /// </summary>
    private void ScannerScanFailed(object? sender, DeviceScanFailure failure)
    {
        var scan = GetScanFromScanner(sender as IDeviceScanner);
        if (scan != null)
        {
            MarkFailed(scan.Identifier, failure.ErrorCode, failure.Message);
        }
    }

    /// <summary>
    /// The scan is terminated on the device.
    /// </summary>
    private void ScannerScanTerminated(object? sender, EventArgs e)
    {
        var scan = GetScanFromScanner(sender as IDeviceScanner);
        if (scan == null)
        {
            return;
        }

        if (scan.Status == DeviceScanStatus.Failed)
        {
            // A failed scan is kept until stopped or until it expires.
            return;
        }

        // A scan that ends normally is removed at once and gets no retention.
        _activeScans = _activeScans.Remove(scan.Identifier);

        RLog.Info("Scan {ScanIdentifier} removed.", scan.Identifier);
    }

    /// <summary>
    /// Marks a scan as failed.
    /// The scan is kept around for <see cref="FailedScanRetention"/> so it can be reported.
    /// </summary>
    /// <returns>True if the scan has been found and marked, false otherwise.</returns>
    public bool MarkFailed(string identifier, string errorCode, string message)
    {
        var scan = _activeScans.GetValueOrDefault(identifier);
        if (scan == null)
        {
            return false;
        }

        RLog.Error("Scan {ScanIdentifier} failed: {ErrorCode} {Message}", identifier, errorCode, message);

        // FailedOn starts the retention window. Calling MarkFailed again on a failed scan
        // overwrites the error and restarts the window.
        _activeScans = _activeScans.SetItem(identifier, scan with
        {
            Status = DeviceScanStatus.Failed,
            ErrorCode = errorCode,
            ErrorMessage = message,
            FailedOn = _timeProvider.GetUtcNow()
        });

        // Stop receiving events from the scanner.
        UnregisterScannerEvents(scan.DeviceScanner);

        return true;
    }

    /// <summary>
    /// Removes the failed scans which are older than <see cref="FailedScanRetention"/>.
    /// </summary>
    private void PurgeExpiredFailedScans()
    {
        var now = _timeProvider.GetUtcNow();
        foreach (var scan in _activeScans.Values.ToList())
        {
            // There is no timer: expiry is only checked when StartScan, GetScan or GetActiveScans
            // run. With >=, a scan that failed exactly 60 s earlier is dropped, while one that
            // failed 59.9 s earlier is kept.
            if (scan.FailedOn != null && now - scan.FailedOn.Value >= FailedScanRetention)
            {
                _activeScans = _activeScans.Remove(scan.Identifier);
                var scanIdentifier = scan.Identifier;
                _ = scan.DeviceScanner.StopScan().ContinueWith(
                    task => RLog.Error(task.Exception!, "Unable to stop the scanner of failed scan {ScanIdentifier}.", scanIdentifier),
                    TaskContinuationOptions.OnlyOnFaulted);
                RLog.Info("Failed scan {ScanIdentifier} dropped after the retention window.", scan.Identifier);
            }
        }
    }

    /// <summary>
    /// Returns the scan that is using the specified scanner, if any.
    /// </summary>
    private ActiveDeviceScan? GetScanFromScanner(IDeviceScanner? scanner)
    {
        // Events are matched to scans by the scanner's ScanIdentifier, which must equal the key
        // passed to scanner.StartScan. A sender that is not an IDeviceScanner, or whose scan is
        // gone, resolves to null and its event is ignored.
        return scanner == null ? null : _activeScans.GetValueOrDefault(scanner.ScanIdentifier);
    }

    public ActiveDeviceScan? GetScan(string identifier)
    {
        PurgeExpiredFailedScans();

        return _activeScans.GetValueOrDefault(identifier);
    }

    /// <summary>
    /// Returns all currently active scans.
    /// </summary>
    public List<ActiveDeviceScan> GetActiveScans()
    {
        PurgeExpiredFailedScans();

        return _activeScans.Values.ToList();
    }

    /// <summary>
    /// Changes the status of the specified scan.
    /// </summary>
    public bool ChangeStatus(string identifier, DeviceScanStatus status)
    {
        // Unlike ScannerStatusChanged, this also overwrites the status of a failed scan. FailedOn
        // stays set, so such a scan is still purged after the retention window.
        var scan = _activeScans.GetValueOrDefault(identifier);
        if (scan == null)
        {
            return false;
        }

        var newScan = scan with { Status = status };
        _activeScans = _activeScans.SetItem(identifier, newScan);

        return true;
    }

    /// <summary>
    /// Adds a device to the list of found devices.
    /// </summary>
    public bool AddFoundDevice(string scanIdentifier, AvailableDevice availableDevice)
    {
        var scan = _activeScans.GetValueOrDefault(scanIdentifier);
        if (scan == null)
        {
            return false;
        }

        RLog.Info("Found device {Identifier} ({DeviceClass}, {SerialNumber}).", availableDevice.Identifier, availableDevice.DeviceClass, availableDevice.SerialNumber);

        // No duplicate check is made, so a serial number reported twice appears twice.
        var newScan = scan with { FoundDevices = scan.FoundDevices.Add(availableDevice.SerialNumber) };
        _activeScans = _activeScans.SetItem(scanIdentifier, newScan);

        // Adding the device to the common list of available devices.
        _deviceService.AddAvailableDevice(scan.ScanFilter.DeviceClass, availableDevice);

        return true;
    }

    /// <summary>
    /// Removes the device from a list of found devices.
    /// </summary>
    public bool RemoveFoundDevice(string scanIdentifier, string identifier)
    {
        // Removing the device from the common list of available devices.
        _deviceService.RemoveAvailableDevice(identifier);

        return true;
    }
}
