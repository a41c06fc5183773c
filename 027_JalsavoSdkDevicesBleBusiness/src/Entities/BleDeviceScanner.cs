/*
 * Base for BLE scanners that turns raw advertisements from an IBleScanner into AvailableDevice
 * notifications. StartScanProcess resets the seen-device map, raises ClearDeviceList and status
 * changes, subscribes to advertisements and starts the scan with a filter built by the subclass;
 * StopScanProcess unsubscribes first, stops, and raises ScanTerminated whether stopping succeeds
 * or not. Each advertisement must pass ShouldInclude, is deduplicated by device id, mapped by
 * CreateAvailableDevice and checked against the serial-number filter before DeviceFound is raised.
 * Every accepted advertisement, new or repeated, refreshes the device's entry in
 * BleConnectionRegistry with the latest advertisement and the factory given at construction.
 */
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Ble.Business.Communications;
using Jalsavo.Sdk.Devices.Ble.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Ble.Business.Entities;

/// <summary>
/// Business wrapper around <see cref="DeviceScanner"/>, it performs a BLE scan and filter advertisements for supported devices.
/// </summary>
public abstract class BleDeviceScanner : DeviceScanner
{
    /// <summary>
    /// Maps advertisement device id (case-insensitive) to the device already reported; cleared at
    /// each start. The lock guards it because the advertisement handler and StartScanProcess both
    /// touch it.
    /// </summary>
    private readonly Dictionary<string, BleAvailableDevice> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _seenLock = new();
    private readonly IBleScanner _scanner;
    private readonly IBleGattClientFactory _gattClientFactory;

    protected BleDeviceScanner(IBleScanner scanner, IBleGattClientFactory gattClientFactory)
    {
        _scanner = scanner;
        _gattClientFactory = gattClientFactory;
    }

    public override event EventHandler<AvailableDevice>? DeviceFound;

    public override event EventHandler<string>? DeviceLost;

    public override event EventHandler? ClearDeviceList;

    public override event EventHandler<Sdk.Devices.Business.Services.DevicesScan.Entities.DeviceScanStatus>? StatusChanged;

    public override event EventHandler? ScanTerminated;

    /// <summary>Build the platform-agnostic scan filter for the given criteria.</summary>
    protected abstract BleScanFilter BuildScanFilter(ScanFilter filter);

    /// <summary>Filter advertisements at the platform level (e.g. service UUID match).</summary>
    protected abstract bool ShouldInclude(BleAdvertisement advertisement);

    /// <summary>Map a filtered advertisement to the public device type.</summary>
    protected abstract BleAvailableDevice CreateAvailableDevice(BleAdvertisement advertisement, ScanFilter filter);

    protected override async Task<bool> StartScanProcess()
    {
        if (ScanFilter == null)
        {
            // A null filter throws before any state changes, so no events are raised in that case.
            throw new BleScanException(BleErrorCodes.E44ScanFailedToStart, "ScanFilter is required to start a BLE scan.", ExceptionCategory.InvalidArgument);
        }

        lock (_seenLock)
        {
            _seen.Clear();
        }

        ClearDeviceList?.Invoke(this, EventArgs.Empty);
        // Status moves InProgress, then Scanning on success or Failed on error.
        UpdateStatus(Sdk.Devices.Business.Services.DevicesScan.Entities.DeviceScanStatus.InProgress);

        // Removing before adding keeps exactly one subscription even if a start follows another
        // start without a stop, since removing a handler that is not attached does nothing.
        _scanner.AdvertisementReceived -= OnAdvertisementReceived;
        _scanner.AdvertisementReceived += OnAdvertisementReceived;

        try
        {
            var bleFilter = BuildScanFilter(ScanFilter);
            await _scanner.StartAsync(bleFilter);
            UpdateStatus(Sdk.Devices.Business.Services.DevicesScan.Entities.DeviceScanStatus.Scanning);
            return true;
        }
        catch (Exception ex)
        {
            // On failure the handler is detached, Failed and ScanTerminated are raised, and the
            // error is rethrown as E44; the method never returns false.
            _scanner.AdvertisementReceived -= OnAdvertisementReceived;
            UpdateStatus(Sdk.Devices.Business.Services.DevicesScan.Entities.DeviceScanStatus.Failed);
            RLog.Error(ex, "Failed to start BLE scan.");
            ScanTerminated?.Invoke(this, EventArgs.Empty);
            throw new BleScanException(BleErrorCodes.E44ScanFailedToStart, "Unable to start the BLE scan.", ex, ExceptionCategory.Communication);
        }
    }

    protected override async Task<bool> StopScanProcess()
    {
        // Detached before stopping so advertisements arriving during the stop are no longer
        // reported.
        _scanner.AdvertisementReceived -= OnAdvertisementReceived;
        UpdateStatus(Sdk.Devices.Business.Services.DevicesScan.Entities.DeviceScanStatus.StopInProgress);
        try
        {
            await _scanner.StopAsync();
            UpdateStatus(Sdk.Devices.Business.Services.DevicesScan.Entities.DeviceScanStatus.Stopped);
            return true;
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Failed to stop BLE scan.");
            throw new BleScanException(BleErrorCodes.E45ScanFailedToStop, "Unable to stop the BLE scan.", ex, ExceptionCategory.Communication);
        }
        finally
        {
            // Runs after both the successful and the failing stop path.
            ScanTerminated?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnAdvertisementReceived(object? sender, BleAdvertisement advertisement)
    {
        try
        {
            // ShouldInclude runs before the filter check; CreateAvailableDevice below relies on
            // ScanFilter being non-null.
            if (!ShouldInclude(advertisement) || ScanFilter == null)
            {
                return;
            }

            BleAvailableDevice? existing;
            lock (_seenLock)
            {
                _seen.TryGetValue(advertisement.DeviceId, out existing);
            }

            // A device already reported only gets its registry entry refreshed; DeviceFound is not
            // raised again and the serial filter is not re-evaluated. The registry is keyed by
            // Identifier, while this map uses the advertisement's DeviceId.
            if (existing != null)
            {
                BleConnectionRegistry.Instance.Register(existing.Identifier, advertisement, _gattClientFactory);
                return;
            }

            var available = CreateAvailableDevice(advertisement, ScanFilter);

            // Apply the serial number filter on top of the generic scan filter.
            var serialFilter = ScanFilter.SerialNumberFilter;
            // Case-insensitive substring match against any serial number. Example: filter "12ab"
            // accepts serial "SN-0012AB-X". A rejected device is not stored, so each of its later
            // advertisements is mapped and checked again.
            if (!string.IsNullOrWhiteSpace(serialFilter)
                && !available.SerialNumbers.Any(s => s.Contains(serialFilter, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            lock (_seenLock)
            {
                _seen[advertisement.DeviceId] = available;
            }

            BleConnectionRegistry.Instance.Register(available.Identifier, advertisement, _gattClientFactory);
            DeviceFound?.Invoke(this, available);
        }
        catch (Exception ex)
        {
            // Errors from subclass hooks or subscribers are logged per advertisement so scanning
            // continues.
            RLog.Warning(ex, "Error while processing BLE advertisement {DeviceId}", advertisement.DeviceId);
        }
    }

    private void UpdateStatus(Sdk.Devices.Business.Services.DevicesScan.Entities.DeviceScanStatus status)
    {
        StatusChanged?.Invoke(this, status);
    }
}
