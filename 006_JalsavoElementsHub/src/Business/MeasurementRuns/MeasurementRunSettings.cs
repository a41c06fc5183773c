using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns
{
    public sealed record MeasurementRunImages
    {
        public MeasurementRunImageMode Mode { get; init; }
        public int? N { get; init; }

        /// <summary>
        /// Sequence is 1-based here: with N = 3, images 1, 4, 7 are kept. A null or non-positive N
        /// keeps none, and any unlisted mode keeps none.
        /// </summary>
        public bool KeepsImageOf(long sequence) => Mode switch
        {
            MeasurementRunImageMode.All => true,
            MeasurementRunImageMode.EveryNth => N is > 0 && (sequence - 1) % N.Value == 0,
            _ => false
        };
    }

    public sealed record MeasurementRunMeta
    {
        public string? Name { get; init; }
        public string? Batch { get; init; }
        public string[]? Tags { get; init; }
    }

    /// <summary>
    /// Caller-supplied settings for a device run.
    /// <see cref="Images"/> decides which captured image is kept.
    /// </summary>
    public sealed record MeasurementRunSettings
    {
        /// <summary>
        /// Required with no default.
        /// </summary>
        public required string MeasurementKey { get; init; }
        public string? ProfileId { get; init; }
        /// <summary>
        /// Not serialized, so it never comes from or goes to JSON and must be set in code; defaults
        /// to an empty list, never null.
        /// </summary>
        [JsonIgnore] public IReadOnlyList<Sdk.Devices.Business.Entities.DeviceOperationParameter> Parameters { get; init; } = System.Array.Empty<Sdk.Devices.Business.Entities.DeviceOperationParameter>();
        public int? Count { get; init; }
        public double? DurationSeconds { get; init; }
        public int? IntervalMs { get; init; }
        /// <summary>
        /// Defaults to a new instance whose Mode is the enum's default value.
        /// </summary>
        public MeasurementRunImages Images { get; init; } = new();
        /// <summary>
        /// Defaults to 3 when the caller omits it.
        /// </summary>
        public int MaxConsecutiveFailures { get; init; } = 3;
        public MeasurementRunMeta Meta { get; init; } = new();
        /// <summary>
        /// On by default.
        /// </summary>
        public bool AutoResume { get; init; } = true;
        /// <summary>
        /// Minimum free disk space in megabytes; default null.
        /// </summary>
        public int? MinimumFreeDiskMb { get; init; }
    }
}
