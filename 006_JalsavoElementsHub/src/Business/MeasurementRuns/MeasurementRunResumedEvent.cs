using System;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>
/// Announced when a measurement run resumes after its device has been reacquired.
/// </summary>
/// <param name="Timestamp">When the measurement run resumed.</param>
/// <param name="DeviceIdentifier">The identifier of the device it holds.</param>
public sealed record MeasurementRunResumedEvent
{
    /// <summary>When the measurement run resumed.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>The identifier of the device the run holds.</summary>
    public required string DeviceIdentifier { get; init; }
}
