/*
 * Declares resolving a measurement key, an optional profile and optional parameters for a device
 * into either a resolved request or a refusal, returned as a nullable pair.
 */
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>Interface of <see cref="MeasurementRequestResolver"/>.</summary>
public interface IMeasurementRequestResolver
{
	Task<(ResolvedMeasurementRequest? Request, MeasurementRequestRefusal? Refusal)> Resolve
	(
	    Device device,
	    string measurementKey,
	    string? profileId,
	    IReadOnlyList<DeviceOperationParameter>? parameters
	);
}
