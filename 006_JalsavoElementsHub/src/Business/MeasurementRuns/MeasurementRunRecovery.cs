using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutomaticInterface;
using Microsoft.Extensions.Configuration;
using Jalsavo.ElementsHub.Business.Devices;
using Jalsavo.SeltaVex.Extensions;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>
/// Finds a measurement run's device again after it leaves the system. Each attempt
/// looks for the device by its device class and serial number: first among the
/// connected devices, then among the available ones, which it connects. While the
/// device is not found a scan for it runs; the scan is stopped once the lookup is
/// over, and a device that connects remains connected for the measurement itself.
/// </summary>
/// <remarks>
/// After every connect the run's defaults come back from the caches — the main
/// settings (<see cref="IDeviceConnectionParameters"/>) the run now opens with and
/// any device configurations or tares still on file — and the measurement request
/// is resolved again against the reconnected device.
/// </remarks>
[GenerateAutomaticInterface]
public sealed class MeasurementRunRecovery(IDevicesService devices, IDevicesScanService scans, IMeasurementRequestResolver resolver,
    IDeviceConnectionParameters connectionParameters, IDeviceConfigurations configurations, IDeviceTares tares, IConfiguration configuration) : IMeasurementRunRecovery
{
    private readonly IDevicesService _devices = devices;
    private readonly IDevicesScanService _scans = scans;
    private readonly IMeasurementRequestResolver _resolver = resolver;
    private readonly IDeviceConnectionParameters _connectionParameters = connectionParameters;
    private readonly IDeviceConfigurations _configurations = configurations;
    private readonly IDeviceTares _tares = tares;

    /// <summary>The configuration key for the time between attempts, in milliseconds.</summary>
    public const string ReconnectIntervalSetting = "MeasurementRuns:ReconnectIntervalMs";

    /// <summary>
    /// Configured values below 10 ms are raised to 10, so a zero or negative setting cannot make
    /// the loop spin; unset means 5000 ms.
    /// </summary>
    private readonly TimeSpan _interval = TimeSpan.FromMilliseconds(Math.Max(10, configuration.GetValue(ReconnectIntervalSetting, 5000)));

    /// <summary>
    /// Keeps trying until a matching device connects — or the run is cancelled. The
    /// request is resolved with the reconnected device: a reappearance that cannot
    /// satisfy the run's settings any more is a
    /// <see cref="MeasurementRunResumeRefusedException"/>, not a device to measure with.
    /// </summary>
    public async Task<(Device Device, ResolvedMeasurementRequest Request)> Reacquire(MeasurementRunStatus status, IReadOnlyList<DeviceOperationParameter> requested, CancellationToken cancellationToken)
    {
        string scanIdentifier = null;

        try
        {
            while (true)
            {
                // Checked before each attempt, so a run cancelled during a connect stops here
                // rather than after another full interval.
                cancellationToken.ThrowIfCancellationRequested();

                Device device = await Connect(status.DeviceClass, status.SerialNumber);
                if (device is not null)
                {
                    // Resolved against the device actually reconnected, since its capabilities may
                    // differ from those the run started with.
                    var (resolved, refusal) = await _resolver.Resolve(device, status.Settings.MeasurementKey, status.Settings.ProfileId, requested);
                    if (refusal is not null)
                        // Not retried: the settings cannot produce a measurement.
                        throw new MeasurementRunResumeRefusedException(refusal);

                    return (device, resolved);
                }

                // The scan starts at most once per reacquisition; if starting fails the identifier
                // stays null and the next pass tries again.
                scanIdentifier ??= await StartScan(status.DeviceClass, status.SerialNumber);
                // Cancellation during the wait throws out of the loop, and the finally block still
                // stops any scan started.
                await Task.Delay(_interval, cancellationToken);
            }
        }
        finally
        {
            // The scan is stopped on every exit: success, refusal, cancellation or a failure from
            // the resolver.
            if (scanIdentifier is not null)
                await StopScan(scanIdentifier);
        }
    }

    /// <summary>
    /// Disconnects the run's device so that <see cref="Reacquire"/> reconnects it
    /// cleanly. A device that is already gone is of no concern.
    /// </summary>
    public async Task Release(string deviceIdentifier)
    {
        try
        {
            // Only a connected device is disconnected; any failure is logged and swallowed so
            // reacquisition can still go ahead.
            if (_devices.GetConnectedDevice(deviceIdentifier) is not null)
                await _devices.DisconnectDevice(deviceIdentifier);
        }
        catch (Exception e)
        {
            RLog.Warning("Measurement run: device {Device} could not be disconnected before reconnecting: {Message}", deviceIdentifier, e.Message);
        }
    }

    private async Task<Device> Connect(string deviceClass, string serialNumber)
    {
        // The device may already be connected.
        ConnectedDevice connected = _devices.GetConnectedDevices().FirstOrDefault(device => Matches(device, deviceClass, serialNumber));
        // A device that is already connected is returned as is, without reapplying stored
        // parameters, configurations or tares.
        if (connected is not null)
            return connected;

        AvailableDevice available = _devices.GetAvailableDevices().FirstOrDefault(device => Matches(device, deviceClass, serialNumber));
        if (available is null)
            return null;

        try
        {
            // The parameters are read before connecting so the same list is used for the connect
            // and then remembered.
            IReadOnlyList<DeviceOperationParameter> parameters = _connectionParameters.For(deviceClass, serialNumber);
            ConnectedDevice device = await _devices.ConnectDevice(available.Identifier, parameters);
            if (device is not null)
            {
                // The run's settings and the cached configuration and tares go back onto
                // the reconnected device — the device as the run was configured.
                _connectionParameters.Remember(deviceClass, serialNumber, parameters);
                await _configurations.ApplyStored(device);
                await _tares.ApplyStored(device);
            }
            return device;
        }
        catch (Exception e)
        {
            // Any connect or apply failure counts as not found, leaving the loop to scan and retry
            // after the interval.
            RLog.Warning("Measurement run: reconnecting {DeviceClass} {Serial} failed, trying again: {Message}", deviceClass, serialNumber, e.Message);
            return null;
        }
    }

    private async Task<string> StartScan(string deviceClass, string serialNumber)
    {
        try
        {
            ActiveDeviceScan scan = await _scans.StartScan(new StartScanRequest { DeviceClass = deviceClass, SerialNumberFilter = serialNumber });
            // An identifier is only kept when the scan can still be looked up, so StopScan is
            // never called for an unknown scan.
            return _scans.GetScan(scan.Identifier) is not null ? scan.Identifier : null;
        }
        catch (Exception)
        {
            // A scan that cannot be started just leaves this attempt to the next one.
            return null;
        }
    }

    private async Task StopScan(string scanIdentifier)
    {
        try
        {
            await _scans.StopScan(scanIdentifier);
        }
        catch (Exception)
        {
            // Nothing to hold on to — the scan may have ended on its own.
        }
    }

    /// <summary>
    /// Class and serial compare ignoring case; a device listing several serial numbers matches if
    /// any of them equals the run's.
    /// </summary>
    private static bool Matches(Device device, string deviceClass, string serialNumber)
        => string.Equals(device.DeviceClass, deviceClass, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(device.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase)
                || (device.SerialNumbers?.Contains(serialNumber, StringComparer.OrdinalIgnoreCase) ?? false));

    private static bool Matches(AvailableDevice device, string deviceClass, string serialNumber)
        => string.Equals(device.DeviceClass, deviceClass, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(device.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase)
                || (device.SerialNumbers?.Contains(serialNumber, StringComparer.OrdinalIgnoreCase) ?? false));
}
