using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Devices;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Business.MeasurementRuns;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Devices;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices;

/// <summary>
/// Device configuration endpoints. Both actions resolve the device through Find, so an unknown
/// device and a device whose setup takes no configuration file both answer 404 before anything else
/// runs.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Tags("ConnectedDevices")]
[Route("v{version:apiVersion}/devices/{deviceId}/configuration")]
public class ConnectedDevicesConfigurationV1Controller : ControllerBase
{
    private readonly IDevicesService _deviceService;
    private readonly IDeviceConfigurations _configurations;
    private readonly IDeviceMeasurementGate _measurementGate;
    private readonly IMeasurementRunService _measurementRunService;

    public ConnectedDevicesConfigurationV1Controller(
        IDevicesService deviceService,
        IDeviceConfigurations configurations,
        IDeviceMeasurementGate measurementGate,
        IMeasurementRunService measurementRunService)
    {
        _deviceService = deviceService;
        _configurations = configurations;
        _measurementGate = measurementGate;
        _measurementRunService = measurementRunService;
    }

    /// <summary>
    /// Returns the configuration file currently loaded into the connected device.
    ///
    /// The configuration is an opaque per-device JSON document; it is returned verbatim.
    /// configuration is null when the device holds no configuration.
    /// </summary>
    /// <param name="deviceId">The identifier of the connected device. It is looked up in lower case.</param>
    /// <response code="200">The request has been successful.</response>
    /// <response code="404">The connected device does not exist, or its setup takes no configuration file.</response>
    [HttpGet]
    [ProducesResponseType(typeof(DeviceConfigurationV1Dto), StatusCodes.Status200OK, "application/json")]
    [Log]
    [ErrorResponse]
    public ActionResult<DeviceConfigurationV1Dto> GetConfiguration(string deviceId)
    {
        var (device, problem) = Find(deviceId);
        if (device is null)
        {
            return problem!;
        }

        return Ok(ToDto(device));
    }

    /// <summary>
    /// Loads a new configuration file into the connected device.
    ///
    /// The hub forwards the request body verbatim to the device. On success the response has the
    /// same shape as GET, with the device's current configuration. The import claims exclusive
    /// access to the device for its whole duration.
    /// </summary>
    /// <param name="deviceId">The identifier of the connected device. It is looked up in lower case.</param>
    /// <param name="file">The configuration file, verbatim.</param>
    /// <response code="200">The request has been successful.</response>
    /// <response code="404">The connected device does not exist, or its setup takes no configuration file.</response>
    /// <response code="409">The device is busy with a continuous measurement run.</response>
    [HttpPut]
    [ProducesResponseType(typeof(DeviceConfigurationV1Dto), StatusCodes.Status200OK, "application/json")]
    [Log]
    [ErrorResponse]
    public async Task<ActionResult<DeviceConfigurationV1Dto>> ImportConfiguration(
        string deviceId,
        [FromBody] JsonElement file)
    {
        var (device, problem) = Find(deviceId);
        if (device is null)
        {
            return problem!;
        }

        // Deliberately checked before waiting for the device: a continuously running device
        // is rejected instead of blocking.
        var activeRun = _measurementRunService.GetActiveRun(device!.Identifier);
        if (activeRun is not null)
        {
            return new ApiConflict(
                ErrorCodes.E86DeviceBusyWithMeasurementRun,
                $"The device \"{device.Identifier}\" is busy with the continuous measurement run \"{activeRun.Identifier}\". " +
                "Stop the run first.");
        }

        // The configuration file is forwarded verbatim.
        using (await _measurementGate.Enter(device, HttpContext.RequestAborted))
        {
            await _configurations.Import(device, file.GetRawText());
        }

        // The reply is built after the gate is released, from the device's state at that moment.
        return Ok(ToDto(device));
    }

    /// <summary>
    /// Returns either a device or the 404 to send, never both; callers test the device and return
    /// the problem when it is null. The identifier is lower-cased once here, and that lowered form
    /// is used for the lookup and in the error messages.
    /// </summary>
    private (Device? Device, ActionResult? Problem) Find(string deviceId)
    {
        var identifier = deviceId.ToLowerInvariant();
        var device = _deviceService.GetConnectedDevice(identifier);
        if (device is null)
        {
            return (null, new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{identifier}\" not found."));
        }

        // A device that exists but whose setup takes no configuration file is reported as not
        // found too, with its own error code, so GET and PUT refuse it the same way.
        if (!device.RequiresConfiguration)
        {
            return (null, new ApiNotFound(
                ErrorCodes.E121DeviceConfigurationNotSupported,
                $"The device class \"{device.DeviceClass}\" of the device \"{identifier}\" takes no configuration file."));
        }

        return (device, null);
    }

    private DeviceConfigurationV1Dto ToDto(Device device)
    {
        // The configuration is opaque to Elements Hub, so it stays opaque in the reply too:
        // re-emitted verbatim as embedded JSON rather than re-serialized.
        JsonElement? configuration = null;
        var raw = device.GetConfiguration();
        if (raw is not null)
        {
            // Throws if the stored configuration is not valid JSON, so a malformed stored file
            // fails the request instead of being passed through.
            using var document = JsonDocument.Parse(raw);
            // Clone is required because the document is disposed at the end of this block, and
            // elements of a disposed JsonDocument can no longer be read.
            configuration = document.RootElement.Clone();
        }

        return new()
        {
            DeviceId = device.Identifier,
            DeviceSerialNumber = device.SerialNumber,
            IsLoaded = device.HasConfiguration,
            ImportedAt = _configurations.ImportedAt(device),
            Configuration = configuration
        };
    }
}
