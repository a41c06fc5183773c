using System.Collections.Generic;
using Jalsavo.ElementsHub.Business.MeasurementRuns;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

namespace Jalsavo.ElementsHub.Endpoints.MeasurementRuns.Satellite;

/// <summary>
/// Request body for starting a durable MeasurementRun.
/// </summary>
public record StartMeasurementRunRequestV1Dto
{
    /// <summary>
    /// The key included in emitted measurement events.
    /// </summary>
    public string MeasurementKey { get; init; } = "measure";

    /// <summary>
    /// The identifier of a configured device URL.
    /// </summary>
    public string? ProfileId { get; init; }

    /// <summary>
    /// The MicroscopeWrapper operation mode and any auto-focus or auto-illumination options.
    /// </summary>
    public IEnumerable<DeviceOperationParameterV1Dto>? Parameters { get; init; }

    /// <summary>
    /// The maximum number of measurements, or null for a duration-limited run.
    /// </summary>
    public int? Count { get; init; }

    /// <summary>
    /// The maximum run duration in seconds, or null for a count-limited run.
    /// </summary>
    public double? DurationSeconds { get; init; }

    /// <summary>
    /// The delay after every successful measurement.
    /// </summary>
    public int? IntervalMs { get; init; }

    /// <summary>
    /// To include images as base64 string
    /// </summary>
    public MeasurementRunImages? Images { get; init; }

    /// <summary>
    /// The tolerated consecutive acquisition failures.
    /// </summary>
    public int? MaxConsecutiveFailures { get; init; }

    /// <summary>
    /// To describe mesurements
    /// </summary>
    public MeasurementRunMeta? Meta { get; init; }

    /// <summary>
    /// To indicate if a measurement should restart where it stopped.
    /// </summary>
    public bool? AutoResume { get; init; }

    /// <summary>
    /// To define minimum free space needed on disk
    /// </summary>
    public int? MinimumFreeDiskMb { get; init; }

    public MeasurementRunSettings ToSettings() =>
        new()
        {
            MeasurementKey = MeasurementKey,
            ProfileId = ProfileId,
            Parameters = ConnectedDeviceMapper.ToEntities(Parameters) ?? [],
            Count = Count,
            DurationSeconds = DurationSeconds,
            IntervalMs = IntervalMs,
            Images = Images ?? new(),
            MaxConsecutiveFailures = MaxConsecutiveFailures ?? 3,
            Meta = Meta ?? new(),
            AutoResume = AutoResume ?? true,
            MinimumFreeDiskMb = MinimumFreeDiskMb ?? null,
        };
}
