/*
 * Finds a Tams instrument by its serial number: StartScanProcess checks the filter and a static
 * busy flag, then StartScanImplementation pings "{serial}.local" once. A reply raises DeviceFound,
 * records the device in a static dictionary and stores the hostname in TamsCommunication.Hostname.
 * No reply raises DeviceLost, but only for a device found earlier. StopScanProcess reports the
 * stop through status events, clears the flag and raises ScanTerminated.
 */
using System.Collections.Concurrent;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Tams.Business.Errors;

namespace Jalsavo.Sdk.Devices.Tams.Business;

/// <summary>
/// Discovers Tams instruments. Given the instrument's serial number as the scan's serial number
/// filter it probes the Raspberry Pi's hostname once: a Tams RPi answers on <c>{serial}.local</c>.
/// The hostname of a found instrument is handed to <see cref="TamsCommunication"/>.
/// </summary>
public class TamsDeviceScanner : DeviceScanner
{
    private readonly ILifecycle _lifecycle;

    /// <summary>
    /// Maps serial number to device Identifier. Because it is static, every scanner instance sees
    /// the same entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _deviceTracking = new();

    /// <summary>
    /// Static, so only one Tams scan can run at a time across all scanner instances.
    /// </summary>
    private static bool _isScanning;

    public override event EventHandler<AvailableDevice>? DeviceFound;
    public override event EventHandler<string>? DeviceLost;
    public override event EventHandler? ClearDeviceList;
    public override event EventHandler<DeviceScanStatus>? StatusChanged;
    public override event EventHandler? ScanTerminated;
    
    public TamsDeviceScanner(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
    }

    private void UpdateStatus(DeviceScanStatus status)
    {
        StatusChanged?.Invoke(this, status);
    }

    protected override async Task<bool> StartScanProcess()
    {
        RLog.Info("TamsDeviceScanner.StartScanProcess");

        // The filter check comes before the busy check, so a bad filter fails with E91 even while
        // another scan is running.
        if (!IsTamsSerial(ScanFilter?.SerialNumberFilter))
        {
            throw new DeviceScanException(
                ErrorHelpers.ExtractErrorNumber(ErrorCodes.E91TamsSerialNumberFilterRequired),
                "A TAMS scan needs the instrument's serial number as the serial number filter, e.g. RTS2604001. Scanning the network for unknown TAMS instruments is not supported.",
                ExceptionCategory.Service);
        }

        if (_isScanning)
        {
            throw new DeviceScanException("E13UnableToStartMultipleScans",
                "Multiple instances of Tams scans are not allowed.",
                ExceptionCategory.Service);
        }

        _isScanning = true;

        try
        {
            // The flag takes the scan result, so a probe that threw (result false) leaves scanning
            // free for the next call.
            _isScanning = await StartScanImplementation();
            
            return _isScanning;
        }
        catch (Exception e)
        {
            RLog.Error(e, "Unable to start the device scan.");
            
            _isScanning = false;

            throw;
        }
    }

    /// <summary>
    /// The finally block clears the flag and raises ScanTerminated whether or not stopping
    /// succeeded; the catch rethrows the exception unchanged.
    /// </summary>
    protected override async Task<bool> StopScanProcess()
    {
        try
        {
            return await StopScanImplementation();
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            _isScanning = false;

            ScanTerminated?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>
    /// A Tams instrument's serial number is <c>RTS</c> followed by digits (e.g. RTS2604001) and doubles
    /// as the mDNS hostname of its Raspberry Pi. Leading and trailing spaces are significant, so the
    /// value is matched as given rather than trimmed.
    /// </summary>
    internal static bool IsTamsSerial(string? serialNumber)
        => serialNumber is { Length: > 3 } s
            && s.StartsWith("RTS", StringComparison.OrdinalIgnoreCase)
            && !s.Any(char.IsWhiteSpace);

    private async Task<bool> StartScanImplementation()
    {
        UpdateStatus(DeviceScanStatus.Starting);

        try
        {
            RLog.Info("Finding Tams devices...");

            UpdateStatus(DeviceScanStatus.Discovery);

            if (ScanFilter!.SerialNumberFilter.StartsWith("RTS", StringComparison.OrdinalIgnoreCase))
            {
                RLog.Info("TamsDeviceScanner.StartScanProcess");

                // For example, the filter "RTS2604001" gives the hostname "RTS2604001.local".
                string hostname = ScanFilter.SerialNumberFilter + ".local";

                AvailableDevice device = new()
                {
                    Discovered = DateTimeOffset.MinValue,
                    DeviceClass = ScanFilter.DeviceClass,
                    SerialNumber = ScanFilter.SerialNumberFilter ?? "",
                    SerialNumbers = Array.Empty<string>(),
                };

                // A single ping with a 5-second timeout; nothing retries here.
                if (await NetworkScanner.PingHostAsync(hostname, timeoutMs: 5000))
                {
                    device.Discovered = DateTimeOffset.UtcNow;

                    _deviceTracking.AddOrUpdate(device.SerialNumber, device.Identifier, (_, _) => device.Identifier);

                    DeviceFound?.Invoke(this, device);

                    // The hostname is static and is set only on a reply, so a failed probe leaves
                    // the previously found hostname in place.
                    TamsCommunication.Hostname = hostname;
                }
                else
                {
                    // Only a device recorded by an earlier successful probe produces DeviceLost;
                    // the value passed is its stored Identifier.
                    _deviceTracking.TryRemove(device.SerialNumber, out string? foundSerial);

                    if (foundSerial is not null)
                    {
                        DeviceLost?.Invoke(this, foundSerial);
                    }
                }
            }

            // True whether or not the host answered; only an exception leads to false.
            return true;
        }
        catch (Exception e)
        {
            RLog.Error(e, "Unable to start the device scan.");

            return false;
        }
    }
    
    private Task<bool> StopScanImplementation()
    {
        UpdateStatus(DeviceScanStatus.Stopping);
        UpdateStatus(DeviceScanStatus.Stopped);

        _isScanning = false;
        
        return Task.FromResult(true);
    }
}
