using System.Collections.Concurrent;
using System.IO.Ports;

using DataVaultB = Jalsavo.DataVault.Entities.Business;
using HunterB = Jalsavo.Sdk.Devices.HunterLab.Business;
using JalsavoB = Jalsavo.Sdk.Devices.Business;
using ScanEntities = Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using RBH = Jalsavo.SeltaVex.Helpers;
using RBLog = Jalsavo.SeltaVex.Logger.RLog;

namespace Jalsavo.Sdk.Devices.HunterLab.Business;

/// <summary>
/// Discovers ColorFlex L2 instruments by probing every present COM port: the M3AP IDENTITY command's
/// "1" instrument-type field identifies the ColorFlex L2.
/// The whole port sweep is bounded by <see cref="ColorFlexConstants.ScanTimeout"/>; ports still
/// unanswered by then are skipped rather than stalling the scan.
/// </summary>
public class ColorFlexDeviceScanner(JalsavoB.Entities.ILifecycle lifecycle) : JalsavoB.Entities.DeviceScanner(lifecycle)
{
    private readonly Lock _foundLock = new();

    /// <inheritdoc />
    public override event EventHandler<JalsavoB.Entities.AvailableDevice>? DeviceFound;

    /// <inheritdoc />
    public override event EventHandler<string>? DeviceLost;

    /// <inheritdoc />
    public override event EventHandler? ClearDeviceList;

    /// <inheritdoc />
    public override event EventHandler<ScanEntities.DeviceScanStatus>? StatusChanged;

    /// <inheritdoc />
    public override event EventHandler? ScanTerminated;

    /// <inheritdoc />
    protected override async Task<bool> StartScanProcess()
    {
        StatusChanged?.Invoke(this, ScanEntities.DeviceScanStatus.Searching);

        try
        {
            string? serialFilter = ScanFilter?.SerialNumberFilter;

            await ProbePorts(instrument =>
            {
                // A blank filter accepts every instrument; otherwise the serial must contain the
                // filter, ignoring case.
                if (!string.IsNullOrWhiteSpace(serialFilter)
                    && !instrument.SerialNumber.Contains(serialFilter, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Probe callbacks arrive concurrently, so DeviceFound handlers are invoked one at
                // a time.
                lock (_foundLock)
                {
                    DeviceFound?.Invoke(this, new JalsavoB.Entities.AvailableDevice
                    {
                        Discovered        = DateTimeOffset.UtcNow,
                        DeviceClass       = "colorflex-l2",
                        SerialNumber      = instrument.SerialNumber,
                        SerialNumbers     = [instrument.SerialNumber],
                        FirmwareVersion   = instrument.FirmwareVersion,
                        ModelName         = instrument.ModelName
                    });
                }
            });

            // Success means the sweep finished or hit its deadline, even when no instrument was
            // found.
            return true;
        }
        catch (Exception e)
        {
            RBLog.Error(e, "ColorFlex scan failed.");
            return false;
        }
    }

    /// <inheritdoc />
    protected override Task<bool> StopScanProcess()
    {
        StatusChanged?.Invoke(this, ScanEntities.DeviceScanStatus.Completed);
        ScanTerminated?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Probes every present COM port concurrently and reports each ColorFlex L2 found. The whole sweep
    /// completes within <see cref="ColorFlexConstants.ScanTimeout"/>, so a stuck port cannot stall the
    /// scan (ports still unanswered at the deadline are skipped).
    /// </summary>
    internal static async Task<IReadOnlyList<DiscoveredInstrument>> ProbePorts(Action<DiscoveredInstrument>? found = null)
    {
        var results = new ConcurrentBag<DiscoveredInstrument>();
        // Port names are de-duplicated case-insensitively so each physical port is opened by only
        // one probe.
        var probes = SerialPort.GetPortNames()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(portName => Task.Run(async () =>
            {
                DiscoveredInstrument? instrument = await Probe(portName);
                if (instrument is null)
                {
                    return;
                }

                // The serial-to-port mapping is recorded before the caller is notified, so a
                // handler can already look up the port for this serial.
                ColorFlexPortRegistry.Remember(instrument.SerialNumber, instrument.PortName);
                results.Add(instrument);
                // The callback runs on a thread-pool thread, and several probes may call it at
                // once.
                found?.Invoke(instrument);
            }))
            .ToList();

        try
        {
            // WaitAsync stops waiting at the deadline but does not cancel the probes; late probes
            // keep running, and if they find an instrument they still update the registry and
            // results, and raise found, after this method has returned.
            await Task.WhenAll(probes).WaitAsync(ColorFlexConstants.ScanTimeout);
        }
        catch (TimeoutException)
        {
            RBLog.Warning("ColorFlex scan: {Count} COM port(s) did not finish probing within {Timeout} s and were skipped.",
                probes.Count(probe => !probe.IsCompleted), ColorFlexConstants.ScanTimeout.TotalSeconds);
        }

        // Holds only the instruments that finished before the deadline; an empty list means no
        // port answered as a ColorFlex L2 or none finished in time.
        return [.. results];
    }

    /// <summary>
    /// Opens a port, enters REMOTE mode, reads IDENTITY and leaves REMOTE mode. Returns null when the port
    /// does not answer as a ColorFlex L2. Ports already leased by a connected instrument are reported from
    /// the registry without being opened again.
    /// </summary>
    private static async Task<DiscoveredInstrument?> Probe(string portName)
    {
        // A port held by a connected instrument is never reopened; its serial comes from the
        // registry, and model and firmware stay null because no IDENTITY is read.
        if (ColorFlexPortRegistry.TryGetReservedSerial(portName, out string reservedSerial))
        {
            return new DiscoveredInstrument(reservedSerial, portName, ModelName: null, FirmwareVersion: null);
        }

        try
        {
            using HunterB.M3ap.M3apConnection connection = HunterB.M3ap.M3apConnection.Open(portName);
            var instrument = new HunterB.M3ap.M3apInstrument(connection);

            await instrument.SetRemoteMode(true, ColorFlexConstants.ProbeTimeout);

            try
            {
                DTOs.ColorFlexIdentity identity = await instrument.ReadIdentity(ColorFlexConstants.ProbeTimeout);
                // Any instrument type other than '1' is treated as no match.
                return identity.InstrumentType == '1'
                    ? new DiscoveredInstrument(identity.SerialNumber, portName, identity.FirmwareVersion, $"HunterLab ColorFlex {identity.Geometry}")
                    : null;
            }
            finally
            {
                // Runs even when IDENTITY fails or names another instrument type, so the port is
                // not left in REMOTE mode.
                await LeaveRemoteMode(instrument);
            }
        }
        catch (JalsavoB.Errors.DeviceException e)
        {
            RBLog.Debug(e, "ColorFlex scan: no instrument on {Port}.", portName);
            return null;
        }
        catch (Exception e)
        {
            RBLog.Warning(e, "ColorFlex scan: probing {Port} failed.", portName);
            return null;
        }
    }

    private static async Task LeaveRemoteMode(HunterB.M3ap.M3apInstrument instrument)
    {
        try
        {
            await instrument.SetRemoteMode(false, ColorFlexConstants.ProbeTimeout);
        }
        catch (JalsavoB.Errors.DeviceException e)
        {
            RBLog.Debug(e, "ColorFlex scan: leaving remote mode on {Port} failed.", instrument.PortName);
        }
    }

    /// <summary>
    /// An instrument found while probing a COM port, with the identity-derived fields the SDK can supply.
    /// </summary>
    internal sealed record DiscoveredInstrument(string SerialNumber, string PortName, string? FirmwareVersion, string? ModelName);
}
