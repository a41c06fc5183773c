namespace Jalsavo.ElementsHub.Business.MeasurementRuns;

/// <summary>One event as read back from <c>events.ndjson</c>; its data is kept as raw JSON text.</summary>
public sealed record StoredMeasurementRunEvent(long Id, string Type, string DataJson);
