/*
 * Exposes HTTP endpoints on a device's commands route: a GET that lists the commands a connected
 * device currently offers, and a POST that runs one of them. Both actions lowercase the route's
 * device identifier, look the device up through the devices service, and return a not-found error
 * when it is absent. The GET maps the device's command definitions to version-1 DTOs. The POST
 * matches the requested key against those same definitions, then passes the device, the matched
 * identifier and the converted parameters to the commands service.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Requests;
using Jalsavo.Sdk.Devices.Business.Services.DevicesCommands;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices
{
    /// <summary>
    /// Provides commands-related operations for connected devices
    /// </summary>
    [ApiController]
    [ApiVersion("1.0")]
    [Tags("Commands")]
    [global::Microsoft.AspNetCore.Mvc.Route("v{version:apiVersion}/devices/{deviceId}/commands")]
    public class ConnectedDevicesCommandsV1Controller : ControllerBase
    {
        #region Fields

        /// <summary>
        /// Resolves a normalized device identifier to a connected device; both actions need it
        /// before doing anything else.
        /// </summary>
        private readonly IDevicesService _deviceService;
        /// <summary>
        /// Carries out a matched command on a device; only the POST action calls it.
        /// </summary>
        private readonly IDevicesCommandsService _devicesCommandsService;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public ConnectedDevicesCommandsV1Controller(IDevicesService deviceService, IDevicesCommandsService devicesCommandsService)
        {
            _deviceService = deviceService;
            _devicesCommandsService = devicesCommandsService;
        }

        #endregion

        #region Operations

        /// <summary>
        /// Gets the list of currently available commands for a specific connected device.
        /// </summary>
        /// <param name="deviceId">
        /// Device identifier.
        /// </param>
        [HttpGet(Order = 1)]
        [ProducesResponseType(typeof(IEnumerable<DeviceCommandDefinitionV1Dto>), 200)]
        [Log]
        public async Task<ActionResult<IEnumerable<object>>> GetAvailableCommands(string deviceId)
        {
            // Lowercasing makes "ABC" and "abc" resolve to the same device, and the normalized
            // value is the one echoed in the not-found message.
            string normalizedDeviceId = deviceId.ToLowerInvariant();

            Sdk.Devices.Business.Entities.ConnectedDevice? device = _deviceService.GetConnectedDevice(normalizedDeviceId);

            if (device is null)
            {
                return new Business.Errors.ApiNotFound(
                    ErrorCodes.E5ConnectedDeviceNotFound,
                    $"Connected device \"{normalizedDeviceId}\" not found.");
            }

            // ToList builds the list once, so the response carries a fixed list rather than a
            // deferred projection that could run again.
            IEnumerable<DeviceCommandDefinitionV1Dto> dtos = (await device.GetCommands())
                .Select(item => item.ToV1Dto())
                .ToList();

            return Ok(dtos);
        }

        /// <summary>
        /// Executes a specific command on a connected device.
        /// </summary>
        /// <param name="deviceId">
        /// The device identifier.
        /// </param>
        /// <param name="request">
        /// The command execution request containing the command key and optional parameters.
        /// </param>
        [HttpPost]
        [ProducesResponseType(typeof(ExecuteCommandResponseV1Dto), 200)]
        [Log]
        [ErrorResponse(ErrorCodes.E5ConnectedDeviceNotFound,
            Description = "Connected device not found.")]
        [ErrorResponse(ErrorCodes.E82CommandNotFound,
            Description = "The specified command was not found in the current list of available commands.")]
        [ErrorResponse(ErrorCodes.E83ExecutionNotSucceed,
            Description = "Command execution failed.")]
        public async Task<ActionResult<ExecuteCommandResponseV1Dto>> ExecuteCommand(string deviceId, ExecuteCommandRequestV1Dto request)
        {
            string normalizedDeviceId = deviceId.ToLowerInvariant();
            
            Sdk.Devices.Business.Entities.ConnectedDevice? device = _deviceService.GetConnectedDevice(normalizedDeviceId);

            if (device is null)
            {
                return new Business.Errors.ApiNotFound(
                    ErrorCodes.E5ConnectedDeviceNotFound,
                    $"Connected device \"{normalizedDeviceId}\" not found.");
            }

            // The command list is fetched on every call, so a key is accepted only if the device
            // offers that command at this moment.
            IEnumerable<Sdk.Devices.Business.Entities.DeviceCommandDefinition> availableCommands = await device.GetCommands();

            // Matching ignores case, so a request key "Reboot" matches a definition "reboot"; if
            // several definitions differ only by case, the first in list order wins.
            Sdk.Devices.Business.Entities.DeviceCommandDefinition? definition = availableCommands
                .FirstOrDefault(definition => String.Equals(definition.Identifier, request.CommandKey, StringComparison.OrdinalIgnoreCase));
            
            if (definition == null)
            {
                return new Business.Errors.ApiNotFound(
                    ErrorCodes.E82CommandNotFound,
                    $"The command \"{request.CommandKey}\" was not found in the available commands of the device \"{normalizedDeviceId}\".");
            }


            // Absent parameters stay null rather than becoming an empty sequence, so the commands
            // service receives null for a request without parameters.
            IEnumerable<Sdk.Devices.Business.Entities.DeviceOperationParameter>? entityParameters = request.Parameters != null ?
                request.Parameters.ToEntities() : null;
            
            // The definition's identifier is passed instead of the request key, so the device
            // receives the casing it declared rather than the caller's.
            await _devicesCommandsService.ExecuteCommand(device, definition.Identifier, entityParameters);

            // Success is set to true once the awaited execution call has returned, and the
            // response echoes the definition's identifier, not the request key.
            return Ok(new ExecuteCommandResponseV1Dto
            {
                CommandKey = definition.Identifier,
                Success = true
            });
        }

        #endregion
    }
}
