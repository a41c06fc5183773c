namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

using System;

/// <param name="Id">The identifier of the measurement run.</param>
/// <param name="Type">What happened.</param>
/// <param name="Data">The event's payload.</param>
public record MeasurementRunEvent(long Id, string Type, object Data);
