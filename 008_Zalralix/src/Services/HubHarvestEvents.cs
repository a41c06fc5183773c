namespace Zalralix.Services;

/// <summary>Periodic harvest progress.</summary>
public sealed record HubHarvestProgress(
    long Id,
    int? MeasurementsInManifest,
    int MeasurementsAlreadyHeld,
    int MeasurementsHarvested,
    int MeasurementsHashPending,
    int MeasurementsFailed,
    int MeasurementsAnnounced,
    int MeasurementsFetched,
    long BytesDownloaded,
    double? Progress,
    string? CurrentMeasurement,
    string? ProgressLabel) : HubHarvestEvent(Id);

/// <summary>One measurement that will not transfer, with the reason.</summary>
public sealed record HubHarvestFailed(
    long Id,
    string MeasId,
    string Code,
    string Reason) : HubHarvestEvent(Id);

/// <summary>The terminal event of a harvest session.</summary>
public sealed record HubHarvestEnd(
    long Id,
    string Status,
    string? ErrorCode,
    string? ErrorMessage) : HubHarvestEvent(Id)
{
    /// <summary>True for <c>completed</c>.</summary>
    public bool Completed =>
        string.Equals(Status, "completed", StringComparison.OrdinalIgnoreCase);
}
