using Konicaminolta;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business;

/// <summary>
/// Finds connected CM-25cG instruments by probing the machine's COM ports.
/// </summary>
/// <remarks>
/// Every sighting also feeds <see cref="SpectrophotometerPortRegistry"/>, so the port of an
/// instrument can be found again by its serial number.
/// Needs no hardware of its own: the probe simply finds nothing where there is nothing.
/// </remarks>
public class SpectrophotometerDeviceScanner : DeviceScanner
{
    public SpectrophotometerDeviceScanner(ILifecycle lifecycle)
    {
    }

    public override event EventHandler<AvailableDevice>? DeviceFound;
    public override event EventHandler<string>? DeviceLost;
    public override event EventHandler? ClearDeviceList;
    public override event EventHandler<DeviceScanStatus>? StatusChanged;
    public override event EventHandler? ScanTerminated;

    protected override async Task<bool> StartScanProcess()
    {
        StatusChanged?.Invoke(this, DeviceScanStatus.Running);

        try
        {
            // Probing runs on the MISDK's own context; events are raised only after every port has
            // been probed, so listeners never see a half-finished scan.
            var discovered = await KmMiSdk.Run(ProbeInstruments);
            StatusChanged?.Invoke(this, DeviceScanStatus.Finalizing);

            var serialFilter = ScanFilter?.SerialNumberFilter;
            foreach (var instrument in discovered)
            {
                // Every sighting refreshes the port cache.
                SpectrophotometerPortRegistry.Remember(instrument.SerialNumber, instrument.ComPort);

                // The filter is a case-insensitive substring match; a null, empty or whitespace
                // filter lets every instrument through.
                if (!string.IsNullOrWhiteSpace(serialFilter)
                    && !instrument.SerialNumber.Contains(serialFilter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                DeviceFound?.Invoke(this, new AvailableDevice
                {
                    Discovered = DateTimeOffset.UtcNow,
                    DeviceClass = "spectrophotometer",
                    SerialNumber = instrument.SerialNumber,
                    SerialNumbers = [instrument.SerialNumber],
                    FirmwareVersion = instrument.Version,
                });
            }

            return true;
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Spectrophotometer scan failed.");
            return false;
        }
    }

    protected override Task<bool> StopScanProcess()
    {
        // Probing is synchronous within StartScanProcess, there is nothing to cancel.
        StatusChanged?.Invoke(this, DeviceScanStatus.Terminated);
        ScanTerminated?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Attempts a short-lived connection on every port the MISDK reports and keeps only
    /// successful connections to CM-25cG instruments. Always disconnects again, so a
    /// probed instrument stays free for the interactive activities that follow the scan.
    /// </summary>
    internal static List<DiscoveredInstrument> ProbeInstruments(ColorManagementMISDK sdk)
    {
        List<DiscoveredInstrument> instruments = [];

        // A failed call and an empty port map both lead to the same empty result.
        var list = sdk.GetDeviceList(out var ports, true);
        if (!ErrorDefine.IsNormalCode(list.errorCode) || ports.Count == 0)
        {
            // No port list means nothing to probe.
            return instruments;
        }

        foreach (var port in ports.Keys)
        {
            // A port reserved by a running activity is not probed; the instrument is
            // still reported under the serial number it was reserved for.
            if (SpectrophotometerPortRegistry.TryGetReservedSerial(port, out var lockedSerial))
            {
                // The serial comes from the reservation, not from the device, so it is whatever
                // the reserving activity passed in.
                instruments.Add(new DiscoveredInstrument(lockedSerial, port, null));
                continue;
            }

            try
            {
                var connect = sdk.Connect(port);
                // A port that cannot be opened is skipped quietly; only exceptions are logged.
                if (!ErrorDefine.IsNormalCode(connect.errorCode))
                {
                    continue;
                }

                try
                {
                    InstrumentInfoEx info;
                    var info1 = sdk.GetInstrumentInfo(out info, port);
                    // The name must match exactly; any other model on a port is dropped.
                    if (ErrorDefine.IsNormalCode(info1.errorCode) && info.Name == "CM-25cG")
                    {
                        instruments.Add(new DiscoveredInstrument(
                            SpectrophotometerDevice.FormatSerialNumber(info.SerialNum),
                            port,
                            info.Version));
                    }
                }
                finally
                {
                    // Disconnect runs only after a successful connect, and whatever
                    // GetInstrumentInfo returns.
                    sdk.DisConnect(port);
                }
            }
            catch (Exception ex)
            {
                RLog.Warning(ex, "Probing COM{Port} for a spectrophotometer failed.", port);
            }
        }

        return instruments;
    }

    internal sealed record DiscoveredInstrument(string SerialNumber, int ComPort, string? Version);
}
