/*
 * Holds the settings for one PDF export: data and image lists, file inclusion, image compression,
 * footer, an optional cover and an optional per-measurement image callback.
 */
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace PdfExport
{
    public record PdfConfig(
        List<PdfData> Metrics,
        List<PdfImage> Images,
        bool IncludeFiles,
        QuestPDF.Infrastructure.ImageCompressionQuality ImageCompressionQuality,
        PdfFooter Footer,
        PdfCover? Cover = null,
        Func<MeasurementComponentMetaTuple, IReadOnlyList<PdfGeneratedImage>>? GeneratedImages = null);
}
