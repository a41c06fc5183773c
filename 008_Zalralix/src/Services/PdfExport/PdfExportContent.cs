namespace Zalralix.Services.PdfExport;

/// <summary>
/// Snapshot of every metric / graphic panel the report currently renders.
/// </summary>
public record PdfExportContent(
    List<PdfMetricOption> Metrics,
    List<PdfGraphicOption> Graphics);
