using System;

namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>
/// Raised by reacquisition when the run's settings can no longer produce a
/// measurement with the reconnected device.
/// </summary>
public sealed class MeasurementRunResumeRefusedException(MeasurementRequestRefusal refusal)
    : Exception($"The measurement run can no longer be resumed: {refusal.Message}")
{
    /// <summary>
    /// The refusal that stopped the resume, kept so a caller can read its reason and details.
    /// </summary>
    public MeasurementRequestRefusal Refusal { get; } = refusal;
}
