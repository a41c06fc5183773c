/*
 * Connects to an Optimap's Raspberry Pi for harvesting only, and finds that Pi on the network.
 * OptimapDevice feeds Connect's parameters and the devices data directory into a
 * TamsHarvestCommands instance, checks the instrument through it, and then routes each command
 * that instance offers to it. Measurement, calibration and image calls throw a
 * DeviceCommunicationException built by NotSupported. OptimapDeviceScanner needs an OPT serial
 * number as its filter, pings "{serial}.local" once, and reports the outcome through DeviceFound
 * or DeviceLost. Found devices are kept in a static dictionary, and a static flag blocks a second
 * scan while one is running; both are shared by every scanner instance.
 */
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan.Entities;
using Jalsavo.Sdk.Devices.Tams.Business.Errors;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest;
using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

namespace Jalsavo.Sdk.Devices.Tams.Business.Optimap;

/// <summary>
/// The Optimap imaging system. It is NOT a measuring device: the SDK talks to its Raspberry Pi only
/// to collect the acquisitions it makes, through the same harvest agent and commands a Tams pi
/// exposes. The measuring side of that agent is switched off here, and measurement, calibration and
/// image requests are refused.
/// </summary>
public sealed class OptimapDevice : ConnectedDevice, ITamsHarvestDevice
{
    private readonly ILifecycle _lifecycle;
    /// <summary>
    /// Created once in the constructor and used for the device's whole lifetime. The serial number
    /// is read through a lambda, so the harvest commands see SerialNumber as it is when they run,
    /// not as it was at construction.
    /// </summary>
    private readonly TamsHarvestCommands _harvest;

    public OptimapDevice(ILifecycle lifecycle)
    {
        _lifecycle = lifecycle;
        // No measurement driver behind the agent.
        _harvest = new TamsHarvestCommands(() => SerialNumber, deviceClass: "optimap", offersBatchDeletion: false);
        // Set here so the model name is known before Connect, and set again after a successful
        // instrument check.
        ModelName = "Optimap";
    }

    public Harvest.HarvestJobSnapshot HarvestStatus => _harvest.Status;
    public string HarvestDirectory => _harvest.HarvestDirectory;
    public TamsHarvestCommands GetHarvestCommands() => _harvest;

    public override async Task<bool> Connect(IEnumerable<DeviceOperationParameter> parameters)
    {
        // The connection parameters and data directory reach the harvest commands before the
        // instrument is checked; a null ServiceSettings passes a null directory.
        _harvest.Configure(parameters, _lifecycle.ServiceSettings?.DevicesDataDirectory);

        try
        {
            // Passing CancellationToken.None means a caller of Connect cannot cancel the
            // instrument check.
            TamsDeviceInfo info = await _harvest.CheckInstrument(null, CancellationToken.None);

            ModelName = "Optimap";
            FirmwareVersion = info.Firmware;

            RLog.Info("OptimapDevice.Connect() - SerialNumber: {SerialNumber}, firmware {Firmware}, harvest mode {Mode}",
                SerialNumber, info.Firmware ?? "?", info.HarvestMode);

            return true;
        }
        catch (DeviceCommunicationException e)
        {
            // Communication failures are rethrown as a connect failure with the same code, message
            // and category, keeping the original as the inner exception; other exception types
            // propagate unchanged.
            throw new DeviceConnectException(e.ErrorCode, e.Message, e, e.Category);
        }
    }

    public override Task<bool> Disconnect()
    {
        // Only logs: the harvest commands and their status are left as they are.
        RLog.Info("OptimapDevice.Disconnect() - SerialNumber: {SerialNumber}", SerialNumber);

        return Task.FromResult(true);
    }

    public override void DeviceRemoved()
    {
    }

    public override async Task ExecuteCommand(string commandKey, IEnumerable<DeviceOperationParameter>? parameters = null)
    {
        // Only keys the harvest commands offer are accepted; any other key fails with the E95
        // error before anything is sent to the Pi.
        if (!_harvest.Offers(commandKey))
        {
            throw NotSupported("the command \"" + commandKey + "\"");
        }

        // Null parameters become an empty list, so Execute always receives a materialised list.
        await _harvest.Execute(commandKey, parameters?.ToList() ?? new List<DeviceOperationParameter>());
    }

    /// <summary>
    /// The command list is exactly the harvest definitions, so ExecuteCommand accepts the same keys
    /// that GetCommands advertises.
    /// </summary>
    public override Task<IEnumerable<DeviceCommandDefinition>> GetCommands() => Task.FromResult(_harvest.Definitions());

    // No measurement, no calibration: the triggers and calibrations lists are empty.
    public override Task<IEnumerable<DeviceCommandDefinition>> GetMeasurementTriggers()
        => Task.FromResult<IEnumerable<DeviceCommandDefinition>>(Array.Empty<DeviceCommandDefinition>());

    public override Task<IEnumerable<DeviceCalibrationDefinition>> GetCalibrations()
        => Task.FromResult<IEnumerable<DeviceCalibrationDefinition>>(Array.Empty<DeviceCalibrationDefinition>());

    /// <summary>
    /// The method is not async, so the exception is thrown at the call itself instead of being
    /// carried in a faulted Task; the same holds for each refusal below.
    /// </summary>
    public override Task<Jalsavo.DataVault.Entities.Business.Measurements.MeasurementComponent> ExecuteMeasurement(string measurementKey, IEnumerable<DeviceOperationParameter>? parameters = null)
        => throw NotSupported("measuring");

    public override Task<CalibrationResult> ExecuteCalibration(string calibrationKey, IEnumerable<DeviceOperationParameter>? parameters = null)
        => throw NotSupported("calibration");

    public override Task<(byte[] Data, string MimeType)> GetImage(string sourceKey, double? exposureTimeMilliseconds, double? quality = 1) => throw NotSupported("images");
    public override void StartImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = 1, string? mimeType = null, double? quality = null) => throw NotSupported("image streaming");
    public override void StopImageStream(string sourceKey) => throw NotSupported("image streaming");
    public override void ConfigureImageStream(string sourceKey, double? exposureTimeMilliseconds, double? scaleFactor = null, string? mimeType = null, double? quality = null) => throw NotSupported("image streaming");
    public override Task<(byte[] Data, string MimeType)> GetImageStreamSnapshot(string sourceKey) => throw NotSupported("image streaming");
    public override IAsyncEnumerable<(byte[] Data, string MimeType, DateTimeOffset Timestamp)> StreamImages(string sourceKey, System.Threading.CancellationToken cancellationToken) => throw NotSupported("image streaming");

    /// <summary>
    /// Every refusal shares the E95 error number and the Device category. Only the wording changes:
    /// NotSupported("images") produces "The Optimap is connected for the harvest only; images is
    /// not supported."
    /// </summary>
    private static DeviceCommunicationException NotSupported(string what)
        => new(
            ErrorHelpers.ExtractErrorNumber(ErrorCodes.E95OptimapNotSupported),
            "The Optimap is connected for the harvest only; " + what + " is not supported.",
            ExceptionCategory.Device);
}

/// <summary>
/// Discovers an Optimap. Only a scan for a specific serial number is supported: the serial number is
/// probed as the hostname of the Optimap's Raspberry Pi.
/// </summary>
public class OptimapDeviceScanner : DeviceScanner
{
    /// <summary>
    /// Maps a found serial number to the device's Identifier. Being static, it is shared by all
    /// scanner instances, so a later failed probe in any instance can report the loss.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> DeviceTracking = new();
    /// <summary>
    /// Static, so it blocks concurrent scans across all OptimapDeviceScanner instances. It is set
    /// before the probe and cleared on failure or on stop.
    /// </summary>
    private static bool _isScanning;

    public OptimapDeviceScanner(ILifecycle lifecycle)
    {
    }

    public override event System.EventHandler<AvailableDevice>? DeviceFound;
    public override event System.EventHandler<string>? DeviceLost;
    public override event System.EventHandler? ClearDeviceList;
    public override event System.EventHandler<DeviceScanStatus>? StatusChanged;
    public override event System.EventHandler? ScanTerminated;

    /// <summary>
    /// An Optimap serial number is <c>OPT</c> followed by digits (e.g. OPT7000028) and doubles as the
    /// mDNS hostname of its Raspberry Pi. The prefix is matched case-insensitively.
    /// </summary>
    internal static bool IsOptimapSerial(string? serialNumber)
        => serialNumber is { Length: > 3 } s
            && s.StartsWith("OPT", System.StringComparison.OrdinalIgnoreCase)
            && !s.Any(char.IsWhiteSpace);

    protected override async Task<bool> StartScanProcess()
    {
        // The filter is validated before the busy flag, so a missing or malformed filter fails
        // with E94 even while another scan is running.
        if (!IsOptimapSerial(ScanFilter?.SerialNumberFilter))
        {
            throw new DeviceScanException(
                ErrorHelpers.ExtractErrorNumber(ErrorCodes.E94OptimapSerialNumberFilterRequired),
                "An Optimap scan needs the instrument's serial number as the serial number filter, e.g. OPT7000028. Scanning the network for unknown Optimaps is not supported.",
                ExceptionCategory.Service);
        }

        if (_isScanning)
        {
            throw new DeviceScanException("E13UnableToStartMultipleScans",
                "Multiple instances of Optimap scans are not allowed.", ExceptionCategory.Service);
        }

        _isScanning = true;

        try
        {
            // The flag ends up as the scan result, which is false when the probe threw, so a scan
            // that failed does not block the next one.
            _isScanning = await StartScanImplementation();

            return _isScanning;
        }
        catch (Exception e)
        {
            RLog.Error(e, "Unable to start the Optimap scan.");

            _isScanning = false;

            throw;
        }
    }

    /// <summary>
    /// Raises Stopping and then Stopped. The finally block clears the flag and raises
    /// ScanTerminated even if a status handler throws.
    /// </summary>
    protected override Task<bool> StopScanProcess()
    {
        try
        {
            StatusChanged?.Invoke(this, DeviceScanStatus.Stopping);

            StatusChanged?.Invoke(this, DeviceScanStatus.Stopped);

            return Task.FromResult(true);
        }
        finally
        {
            _isScanning = false;

            ScanTerminated?.Invoke(this, System.EventArgs.Empty);
        }
    }

    private async Task<bool> StartScanImplementation()
    {
        StatusChanged?.Invoke(this, DeviceScanStatus.Starting);

        try
        {
            StatusChanged?.Invoke(this, DeviceScanStatus.Discovery);

            // The null-forgiving operators rely on StartScanProcess having already accepted this
            // filter through IsOptimapSerial.
            string serialNumber = ScanFilter!.SerialNumberFilter!;

            // Discovered stays at MinValue unless the ping succeeds, and SerialNumbers starts
            // empty.
            AvailableDevice device = new()
            {
                Discovered = DateTimeOffset.MinValue,
                DeviceClass = ScanFilter.DeviceClass,
                SerialNumber = serialNumber,
                SerialNumbers = Array.Empty<string>(),
            };

            // The host is probed once, with a 5-second timeout; the scan does not poll again on
            // its own.
            if (await NetworkScanner.PingHostAsync(serialNumber + ".local", timeoutMs: 5000))
            {
                device.Discovered = DateTimeOffset.UtcNow;

                // Recording the Identifier under the serial number is what later lets a failed
                // probe raise DeviceLost.
                DeviceTracking.AddOrUpdate(device.SerialNumber, device.Identifier, (_, _) => device.Identifier);

                DeviceFound?.Invoke(this, device);
            }
            else if (DeviceTracking.TryRemove(device.SerialNumber, out string? foundSerial))
            {
                // DeviceLost fires only for a serial number that was found earlier, so a first
                // failed probe raises nothing. The value passed is the stored Identifier.
                DeviceLost?.Invoke(this, foundSerial);
            }

            // Returns true even when the host did not answer; only an exception makes the scan
            // report false.
            return true;
        }
        catch (Exception e)
        {
            RLog.Error(e, "Unable to run the Optimap scan.");

            return false;
        }
    }
}
