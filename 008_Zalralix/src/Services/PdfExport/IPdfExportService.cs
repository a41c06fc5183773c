/*
 * Declares the PDF export contract: one call finds which content a table's measurements can offer,
 * and another builds a report from a chosen selection, with optional page setup, progress
 * reporting and cancellation.
 */
using Jalsavo.Vault.PdfReporting.Model;
using Jalsavo.Vault.PdfReporting.Templates;

namespace Zalralix.Services.PdfExport;

/// <summary>The public members of <see cref="PdfExportService"/> (written by hand for the AutomaticInterface generator).</summary>
public interface IPdfExportService
{
    Task<PdfExportContent> GetAvailableContentAsync(MeasurementBundle bundle, IReadOnlyList<CompactMeasurement> measurements,
        CancellationToken cancellationToken = default);

    Task<PdfReport> BuildReportAsync(MeasurementBundle bundle, IReadOnlyList<CompactMeasurement> measurements,
        PdfExportSelection selection, PdfPageSetup? pageSetup = null, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}
