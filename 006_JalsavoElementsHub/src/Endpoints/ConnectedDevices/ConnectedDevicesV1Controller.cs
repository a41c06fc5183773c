/*
 * Exposes version 1 of the HTTP API for listing, inspecting, connecting and disconnecting devices.
 * Every device id from the route or request body is lowercased before it reaches the devices
 * service. Read endpoints fetch entities from the service and map them to V1 DTOs. Connecting
 * resolves parameters through the stored connection parameters, remembers the parameters that
 * worked, and replays stored configurations and tares on a new connection. Missing devices or
 * properties produce ApiNotFound results, and a failed connection produces an
 * ApiInternalServerError, each carrying an error code.
 */
using Asp.Versioning;
using MethodDecorator.Fody.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Devices;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Requests;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Business.Services.Devices;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices;

[ApiController]
[ApiVersion("1.0")]
[Route("v{version:apiVersion}/devices")]
[Tags("ConnectedDevices")]
public class ConnectedDevicesV1Controller : ControllerBase
{
    /// <summary>
    /// Injected collaborators, set once in the constructor; the three business stores are used only
    /// by ConnectDevice.
    /// </summary>
    private readonly Jalsavo.Sdk.Devices.Business.Services.Devices.IDevicesService _devicesService;
    private readonly Jalsavo.ElementsHub.Business.Devices.IDeviceConnectionParameters _connectionParameters;
    private readonly Jalsavo.ElementsHub.Business.Devices.IDeviceConfigurations _configurations;
    private readonly Jalsavo.ElementsHub.Business.Devices.IDeviceTares _tares;

    public ConnectedDevicesV1Controller(IDevicesService deviceService, Jalsavo.ElementsHub.Business.Devices.IDeviceConnectionParameters connectionParameters, Jalsavo.ElementsHub.Business.Devices.IDeviceConfigurations configurations, Jalsavo.ElementsHub.Business.Devices.IDeviceTares tares)
    {
        _devicesService = deviceService;
        _connectionParameters = connectionParameters;
        _configurations = configurations;
        _tares = tares;
    }

    [HttpGet]
    [ProducesResponseType(typeof(IEnumerable<ConnectedDeviceV1Dto>), StatusCodes.Status200OK, "application/json")]
    [Log]
    public IEnumerable<ConnectedDeviceV1Dto> GetConnectedDevices()
    {
        var devices = _devicesService.GetConnectedDevices();
        var dtos = devices.Select(item => ConnectedDeviceMapper.ToV1Dto(item)).ToList();
        return dtos;
    }

    [HttpGet("{deviceId}")]
    [ProducesResponseType(typeof(ConnectedDeviceV1Dto), StatusCodes.Status200OK, "application/json")]
    [Log]
    public ActionResult<ConnectedDeviceV1Dto> GetConnectedDevice(string deviceId)
    {
        // Lowercasing keeps lookups independent of the case the client used, so "ABC" and "abc"
        // reach the same device.
        var id = deviceId.ToLowerInvariant();
        var device = _devicesService.GetConnectedDevice(id);
        if (device == null)
            return new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{id}\" not found.");
        var dto = device != null ? ConnectedDeviceMapper.ToV1Dto(device) : null;
        return Ok(dto);
    }

    /// <summary>
    /// Routes with a lower Order are tried first, so any other two-segment GET route under devices
    /// wins over this one.
    /// </summary>
    [HttpGet("{deviceId}/{propertyName}", Order = 999)]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK, "application/json")]
    [Log]
    public ActionResult<object> GetConnectedDeviceProperty(string deviceId, string propertyName)
    {
        var id = deviceId.ToLowerInvariant();
        var device = _devicesService.GetConnectedDevice(id);
        if (device == null)
            return new ApiNotFound(ErrorCodes.E5ConnectedDeviceNotFound, $"Connected device \"{id}\" not found.");
        // Looks the name up on the runtime type of the device object, so properties beyond those
        // mapped into the DTO can be read.
        var property = device.GetType().GetPropertyCaseInsensitive(propertyName);
        if (property == null)
            return new ApiNotFound(ErrorCodes.E4DevicePropertyNotFound, $"Device property \"{propertyName}\" for device \"{id}\" not found.");
        // The raw property value is returned as the body and serialized as it is, with no DTO
        // mapping.
        var value = property.GetValue(device);
        return Ok(value);
    }

    [HttpPost]
    [ProducesResponseType(typeof(ConnectedDeviceV1Dto), StatusCodes.Status200OK, "application/json")]
    [Log]
    public async Task<ActionResult<ConnectedDeviceV1Dto>> ConnectDevice([FromBody] ConnectDeviceRequestV1Dto request)
    {
        var id = request.DeviceIdentifier.ToLowerInvariant();
        // A request with no parameters yields an empty list, so the rest of the method never
        // handles null.
        var requestedParameters = ConnectedDeviceMapper.ToEntities(request.Parameters) ?? new List<Jalsavo.Sdk.Devices.Business.Entities.DeviceOperationParameter>();
        var availableDevice = _devicesService.GetAvailableDevice(id);
        // When the device is not among the available devices there is no class or serial number to
        // key on, so the requested parameters go to the service unchanged.
        IReadOnlyList<Jalsavo.Sdk.Devices.Business.Entities.DeviceOperationParameter> parameters = availableDevice == null ? requestedParameters : _connectionParameters.For(availableDevice.DeviceClass, availableDevice.SerialNumber, requestedParameters);
        // Captured before connecting, so a call for an already connected device does not replay
        // stored settings on top of its current state.
        var wasConnected = _devicesService.GetConnectedDevice(id) != null;
        var connectedDevice = await _devicesService.ConnectDevice(id, parameters);
        // Parameters are stored only after a successful connection, and only when a class and
        // serial number are known to key them.
        if (connectedDevice != null && availableDevice != null) _connectionParameters.Remember(availableDevice.DeviceClass, availableDevice.SerialNumber, parameters);
        if (connectedDevice != null && !wasConnected)
        {
            // Configurations are applied before tares, and both are awaited before the response is
            // built.
            await _configurations.ApplyStored(connectedDevice);
            await _tares.ApplyStored(connectedDevice);
        }

        if (connectedDevice == null) return new ApiInternalServerError(ErrorCodes.E8UnableToConnectToDevice, $"Unable to connect to device \"{id}\".");
        var dto = ConnectedDeviceMapper.ToV1Dto(connectedDevice);
        return dto;
    }

    [HttpDelete("{deviceId}")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK, "application/json")]
    [ProducesResponseType(typeof(object), StatusCodes.Status404NotFound, "application/json")]
    [Log]
    public async Task<ActionResult<bool>> DisconnectDevice(string deviceId)
    {
        var id = deviceId.ToLowerInvariant();
        // The service's boolean goes back as the body with status 200.
        var disconnected = await _devicesService.DisconnectDevice(id);
        var result = disconnected;
        return Ok(result);
    }
}
