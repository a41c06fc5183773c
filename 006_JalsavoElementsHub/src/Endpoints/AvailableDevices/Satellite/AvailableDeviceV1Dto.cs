/*
 * Adds a discovery timestamp, which may be null, to the shared device record.
 */
using Jalsavo.ElementsHub.Business.Entities;
using System;

namespace Jalsavo.ElementsHub.Endpoints.AvailableDevices.Satellite;

public record AvailableDeviceV1Dto : DeviceV1Dto
{
	public DateTimeOffset? Discovered { get; init; }
}
