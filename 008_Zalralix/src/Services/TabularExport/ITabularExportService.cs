using Jalsavo.Vault.TabularExport.Model;

namespace Zalralix.Services.TabularExport;

/// <summary>The public members of <see cref="TabularExportService"/> (written by hand for the AutomaticInterface generator).</summary>
public interface ITabularExportService
{
    Task<TabularReport> BuildReportAsync(MeasurementBundle bundle, IReadOnlyList<CompactMeasurement> measurements,
        TabularExportSelection selection, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}
