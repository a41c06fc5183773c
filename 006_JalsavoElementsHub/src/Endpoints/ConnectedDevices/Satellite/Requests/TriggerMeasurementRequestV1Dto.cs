using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Requests;

/// <summary>
/// Request body for triggering a measurement on a connected device.
/// </summary>
public record TriggerMeasurementRequestV1Dto
{
    /// <summary>
    /// The key of the measurement trigger.
    /// </summary>
    [Required]
    public required string MeasurementKey { get; init; }

    /// <summary>
    /// The identifier of a measurement profile, if any.
    /// </summary>
    public string? ProfileId { get; init; }

    /// <summary>
    /// Optional measurement parameters.
    /// </summary>
    public IEnumerable<DeviceOperationParameterV1Dto>? Parameters { get; init; }

    /// <summary>
    /// The container format of the returned measurement.
    /// </summary>
    public MeasurementContainerFormats ContainerFormat { get; init; } = MeasurementContainerFormats.RaeBinary;
}
