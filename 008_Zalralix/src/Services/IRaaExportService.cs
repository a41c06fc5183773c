namespace Zalralix.Services;

using Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Writes a set of measurements out as a RAA file.
/// </summary>
public interface IRaaExportService
{
    /// <summary>
    /// False when RAA export cannot be done here; Export is not to be called then.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Copies <paramref name="measurements"/> into a single RAA file at
    /// <paramref name="path"/>, reporting progress from 0 to 1 through
    /// <paramref name="progress"/>.
    /// </summary>
    Task<RaaExportResult> Export(IReadOnlyList<CompactMeasurement> measurements, string path, IProgress<double> progress, CancellationToken cancellationToken);
}
