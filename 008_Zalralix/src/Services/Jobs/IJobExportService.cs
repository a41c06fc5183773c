/*
 * Exports jobs in the formats listed by GetFormats, builds report HTML, and suggests a file name
 * for each format.
 */
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Jobs;

public interface IJobExportService
{
    /// <summary>
    /// Callers reach this format identifier as IJobExportService.PdfFormatId.
    /// </summary>
    public const string PdfFormatId = "zalralix.job.pdf";

    Task<IReadOnlyList<JobExportFormat>> GetFormats();
    Task<string> BuildReportHtml(Job job, CancellationToken cancellationToken = default);
    Task<JobExportResult> Export(Job job, string formatId, string path, CancellationToken cancellationToken = default);
    string SuggestFileName(Job job, string formatId);
}
