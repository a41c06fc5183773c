/*
 * Records that carry a measurement's storage footprint, split into document bytes and file bytes,
 * with a computed total.
 */
namespace Jalsavo.DataVault.Entities.Business.Storage;

public record MeasurementSizeEntry
{
    public required string MeasurementId { get; init; }

    public required string BundleId { get; init; }

    public long DocumentBytes { get; init; }

    public long FileBytes { get; init; }

    public int FileCount { get; init; }

    public DateTime AnalyzedAt { get; init; }

    /// <summary>
    /// Computed on each read and never stored; 200 document bytes plus 800 file bytes gives 1000.
    /// </summary>
    public long TotalBytes => DocumentBytes + FileBytes;
}

public record MeasurementStorageInfo
{
    public required string MeasurementId { get; init; }

    /// <summary>
    /// BundleId is optional here, unlike in MeasurementSizeEntry.
    /// </summary>
    public string? BundleId { get; init; }

    public long DocumentBytes { get; init; }

    public long FileBytes { get; init; }

    public int FileCount { get; init; }

    public long TotalBytes => DocumentBytes + FileBytes;
}
