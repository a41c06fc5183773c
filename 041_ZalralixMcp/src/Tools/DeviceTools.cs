/*
 * Exposes the device operations of the injected hub service as MCP tools, each calling the hub and
 * mapping what it returns to DTOs through ToDto. Scanning runs inside a bounded time window, keeps
 * only the most recent device list the hub's scan stream has produced, and returns that list when
 * the window closes. Listing profiles combines the hub's profiles with the preferred profile of
 * the matching connected device.
 */
using System.ComponentModel;
using Zalralix.Mcp.Dtos;
using Zalralix.Services;
using ModelContextProtocol.Server;

namespace Zalralix.Mcp.Tools;

[McpServerToolType]
public sealed class DeviceTools
{
    /// <summary>
    /// Shared by every tool method; all device state comes from here, and none is cached in this
    /// class.
    /// </summary>
    private readonly IElementsHubService hub;

    public DeviceTools(IElementsHubService hub) => this.hub = hub;

    [McpServerTool(Name = "list_device_classes"), Description("Lists the device classes the Elements Hub can scan for (e.g. glossmeter, aesthetix).")]
    public async Task<IReadOnlyList<DeviceClassDto>> ListDeviceClasses(CancellationToken cancellationToken = default)
        => (await hub.GetDeviceClasses(cancellationToken)).Select(deviceClass => deviceClass.ToDto()).ToList();

    [McpServerTool(Name = "list_connected_devices"), Description("Lists the devices currently connected through the Elements Hub.")]
    public IReadOnlyList<DeviceDto> ListConnectedDevices()
        => hub.ConnectedDevices.Select(device => device.ToDto()).ToList();

    [McpServerTool(Name = "scan_for_devices"), Description("Scans for available devices of a given class for up to a few seconds and returns the devices found. Does not connect to them.")]
    public async Task<IReadOnlyList<DeviceDto>> ScanForDevices(
        [Description("The device class to scan for (from list_device_classes).")] string deviceClass,
        [Description("How long to scan, in seconds (1-60, default 8).")] int timeoutSeconds = 8,
        CancellationToken cancellationToken = default)
    {
        using var timed = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The requested duration is clamped, so 0 becomes 1 second and 120 becomes 60 seconds.
        timed.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 60)));

        // Starts empty, so a scan that yields nothing, or times out before its first result,
        // returns an empty list.
        var latest = (IReadOnlyList<ElementsHubDevice>)Array.Empty<ElementsHubDevice>();
        try
        {
            // Each item the stream yields is a whole list of devices, so the latest one replaces
            // the earlier ones and is not appended to them. The filter below swallows cancellation
            // only when the timer fired; if the caller cancelled, the exception propagates.
            await foreach (var found in hub.ScanForDevices(deviceClass, timed.Token))
                latest = found;
        }
        catch (OperationCanceledException) when (timed.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // The scan window elapsed before the hub finished; return what was found.
        }

        return latest.Select(device => device.ToDto()).ToList();
    }

    [McpServerTool(Name = "list_measurement_triggers"), Description("Lists the measurement triggers a connected device offers, with their parameters (for connect_and_measure).")]
    public async Task<IReadOnlyList<TriggerDefinitionDto>> ListMeasurementTriggers(
        [Description("The connected device identifier.")] string deviceIdentifier,
        CancellationToken cancellationToken = default)
        => (await hub.GetMeasurementTriggers(deviceIdentifier, cancellationToken)).Select(trigger => trigger.ToDto()).ToList();

    [McpServerTool(Name = "list_measurement_profiles"), Description("Lists the measurement profiles a connected device offers (e.g. the Aesthetix's licensed presets), whether each is licensed and which one is preferred. Pass a profile's id as profileId to connect_and_measure; without one it uses the preferred licensed profile.")]
    public async Task<IReadOnlyList<MeasurementProfileDto>> ListMeasurementProfiles(
        [Description("The connected device identifier.")] string deviceIdentifier,
        CancellationToken cancellationToken = default)
    {
        var profiles = await hub.GetMeasurementProfiles(deviceIdentifier, cancellationToken);
        // The preferred profile is looked up only when the identifier exactly matches a connected
        // device. Otherwise null is passed to every ToDto call.
        var device = hub.ConnectedDevices.FirstOrDefault(candidate => candidate.Identifier == deviceIdentifier);
        var preferred = device is null ? null : hub.GetPreferredMeasurementProfile(device.Identifier);
        return profiles.Select(profile => profile.ToDto(preferred)).ToList();
    }

    [McpServerTool(Name = "list_calibrations"), Description("Lists the calibration routines a connected device offers, with their parameters (for execute_calibration).")]
    public async Task<IReadOnlyList<CalibrationDto>> ListCalibrations(
        [Description("The connected device identifier.")] string deviceIdentifier,
        CancellationToken cancellationToken = default)
        => (await hub.GetCalibrations(deviceIdentifier, cancellationToken)).Select(calibration => calibration.ToDto()).ToList();

    [McpServerTool(Name = "get_calibration_status"), Description("Returns the calibration status of a connected device (e.g. notCalibrated, calibrationValid, calibrationOverdue).")]
    public async Task<IReadOnlyList<CalibrationStatusDto>> GetCalibrationStatus(
        [Description("The connected device identifier.")] string deviceIdentifier,
        CancellationToken cancellationToken = default)
        => (await hub.GetCalibrationStatus(deviceIdentifier, cancellationToken)).Select(entry => entry.ToDto()).ToList();
}
