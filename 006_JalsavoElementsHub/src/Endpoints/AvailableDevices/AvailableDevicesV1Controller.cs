/*
 * Serves read-only GET endpoints over the devices service. Clients can list every available
 * device, fetch one device by id, or read one named property of a device. Ids are lowercased
 * before lookup, so the casing a client sends never reaches the service. A missing device or
 * property becomes an ApiNotFound result, and each case carries its own error code.
 */
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Errors;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalsavo.ElementsHub.Endpoints.AvailableDevices.Satellite;

namespace Jalsavo.ElementsHub.Endpoints.AvailableDevices;

[ApiController]
[ApiVersion("1.0")]
[Tags("AvailableDevices")]
[Route("v{version:apiVersion}/available-devices")]
public class AvailableDevicesV1Controller : ControllerBase
{
	private readonly IDevicesService _deviceService;

	public AvailableDevicesV1Controller(
		IDevicesService deviceService)
	{
		_deviceService = deviceService;
	}

	[Log]
	[HttpGet()]
	[ProducesResponseType(typeof(IEnumerable<AvailableDeviceV1Dto>), 200, "application/json")]
	public IEnumerable<AvailableDeviceV1Dto> GetAvailableDevices()
	{
		var devices = _deviceService.GetAvailableDevices();

		// Maps each device through ToV1Dto and materializes a list, so the source is enumerated
		// once, before the response is serialized.
		return devices.Select(item => item.ToV1Dto()).ToList();
	}

	[Log]
	[HttpGet("{deviceId}")]
	[ProducesResponseType(typeof(AvailableDeviceV1Dto), 200, "application/json")]
	public ActionResult<AvailableDeviceV1Dto> GetAvailableDevice(string deviceId)
	{
		// The invariant culture keeps lookup independent of the server locale; the same normalized
		// id is echoed in the not-found message.
		var normalizedDeviceId = deviceId.ToLowerInvariant();
		var device = _deviceService.GetAvailableDevice(normalizedDeviceId);
		if (device == null)
		{
			// ApiNotFound is returned through an explicit cast to ActionResult and then to
			// ActionResult<T>, so it fits the typed return.
			return (ActionResult<AvailableDeviceV1Dto>)(ActionResult)new ApiNotFound(
				ErrorCodes.E3AvailableDeviceNotFound,
				$"Available device \"{normalizedDeviceId}\" not found.");
		}

		var dto = device?.ToV1Dto();

		return Ok(dto);
	}

	[Log]
	[HttpGet("{deviceId}/{propertyName}")]
	[ProducesResponseType(typeof(object), 200, "application/json")]
	public ActionResult<object> GetDeviceProperty(string deviceId, string propertyName)
	{
		var normalizedDeviceId = deviceId.ToLowerInvariant();
		var device = _deviceService.GetAvailableDevice(normalizedDeviceId);
		if (device == null)
		{
			return (ActionResult<object>)(ActionResult)new ApiNotFound(
				ErrorCodes.E3AvailableDeviceNotFound,
				$"Available device \"{normalizedDeviceId}\" not found.");
		}

		// The property is looked up on the device's runtime type, so members declared by a derived
		// device type are also reachable.
		var propertyInfo = device.GetType().GetPropertyCaseInsensitive(propertyName);
		if (propertyInfo == null)
		{
			return (ActionResult<object>)(ActionResult)new ApiNotFound(
				ErrorCodes.E4DevicePropertyNotFound,
				$"Device property \"{propertyName}\" for device \"{normalizedDeviceId}\" not found.");
		}

		// The raw property value is returned unmapped, so this response's shape follows the entity
		// and not AvailableDeviceV1Dto.
		var value = propertyInfo.GetValue(device);

		return Ok(value);
	}
}
