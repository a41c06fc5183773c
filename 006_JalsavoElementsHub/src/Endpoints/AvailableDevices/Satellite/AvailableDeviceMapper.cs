/*
 * Copies an AvailableDevice entity into the version 1 response record field by field, turning its
 * collections into arrays.
 */
using Jalsavo.ElementsHub.Business.Entities;
using Jalsavo.Sdk.Devices.Business.Entities;
using System.Linq;

namespace Jalsavo.ElementsHub.Endpoints.AvailableDevices.Satellite;

public static class AvailableDeviceMapper
{
	public static AvailableDeviceV1Dto ToV1Dto(this AvailableDevice device)
	{
		// A null SerialNumbers stays null, but ComponentVersions is enumerated directly, so a null
		// value there throws ArgumentNullException.
		return new AvailableDeviceV1Dto
		{
			Identifier = device.Identifier,
			DeviceClass = device.DeviceClass,
			SerialNumber = device.SerialNumber,
			SerialNumbers = device.SerialNumbers?.ToArray(),
			ModelName = device.ModelName,
			HardwareVersion = device.HardwareVersion,
			FirmwareVersion = device.FirmwareVersion,
			SoftwareVersion = device.SoftwareVersion,
			ComponentVersions = device.ComponentVersions.ToArray(),
			Discovered = device.Discovered
		};
	}
}
