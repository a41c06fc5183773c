using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

namespace Zalralix.Services;

/// <summary>
/// RAA export for hosts that have none: never available, and refuses to export.
/// </summary>
public sealed class NoOpRaaExportService : IRaaExportService
{
    /// <summary>
    /// Callers should check this before calling Export, which always throws here.
    /// </summary>
    public bool IsAvailable => false;

    /// <summary>
    /// Throws NotSupportedException immediately, without reporting progress or observing
    /// cancellation.
    /// </summary>
    public Task<RaaExportResult> Export(IReadOnlyList<CompactMeasurement> measurements, string path, IProgress<double> progress, CancellationToken cancellationToken) =>
        throw new NotSupportedException("No RAA export in this host.");
}
