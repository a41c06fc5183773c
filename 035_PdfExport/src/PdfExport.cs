/*
 * Renders measurements into a PDF report and can embed a zip of per-measurement RAE files as an
 * attachment. Generate composes a cover page and then one page per measurement, reading the async
 * stream synchronously. When files are included, the same loop writes each measurement's RAE bytes
 * into a zip in a per-call temp folder. After rendering, the PDF is reopened, given the zip and
 * moved to the target path. Progress is reported as a fraction plus a stage number, and the temp
 * folder is removed on every exit.
 */
using PdfExport.Helpers;
using PdfExport.Pages;
using PdfExport.Views;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Jalsavo.AppearanceElements.Porters.Business;
using Jalsavo.Sdk.Porter.Business;
using Serilog;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace PdfExport
{
    public static class PdfExport
    {
        /// <summary>
        /// Shared by the cover page and every measurement page, so all pages get the same A4 size,
        /// 8 mm margin, white background and 9-point text.
        /// </summary>
        private static void SetPageDefaults(PageDescriptor page)
        {
            page.Size(QuestPDF.Helpers.PageSizes.A4);
            page.Margin(8, Unit.Millimetre);
            page.PageColor(QuestPDF.Helpers.Colors.White);
            page.DefaultTextStyle(x => x.FontSize(9));
        }

        private static IReadOnlyList<PdfGeneratedImage> GetGeneratedImages(
            MeasurementComponentMetaTuple measurement,
            PdfConfig options)
        {
            // A missing callback, a null result and a thrown exception all yield an empty list, so
            // generated images are optional per measurement.
            if (options.GeneratedImages is null)
            {
                return [];
            }

            try
            {
                return options.GeneratedImages(measurement) ?? [];
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, so a failing callback still leaves that measurement
                // with its page, just without generated images.
                Log.Warning(ex, "Generating report images for measurement {SourceIdentifier} failed.", measurement.Meta.SourceIdentifier);
                return [];
            }
        }

        /// <summary>
        /// Returns a directory that is safe to write JPEG attachments to. QuestPDF embeds attachments using QPDF (C), which cannot
        /// open paths containing characters outside ASCII (the default Windows temp path often looks like
        /// <c>C:\Users\&lt;name&gt;\AppData\Local\Temp</c>, where the profile folder may contain localized or non-ASCII characters).
        /// </summary>
        internal static string QpdfSafeTempRoot()
        {
            var systemTemp = Path.GetTempPath();
            // A single non-ASCII character is enough to switch to the shared application-data
            // folder; Generate creates it, including missing parents, through
            // Directory.CreateDirectory.
            if (!systemTemp.All(char.IsAscii))
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Jalsavo Instruments Ltd",
                    "PdfExport");
            }

            return systemTemp;
        }

        public static bool Generate(
            object generalInformation,
            IAsyncEnumerable<MeasurementComponentMetaTuple> measurements,
            string filePath,
            PdfConfig options,
            int measurementCount,
            Action<double, int> progressUpdate,
            CancellationToken cancellationToken)
        {
            var reportInfo = AttributeHelper.GetCoverProperties(generalInformation);

            QuestPDF.Settings.License = LicenseType.Community;

            // A random subfolder per call keeps concurrent exports apart and lets the finally
            // block remove everything this call wrote with one recursive delete.
            var tempPath = Path.Combine(QpdfSafeTempRoot(), Path.GetRandomFileName());
            var zipFilePath = Path.Combine(tempPath, "export.raa");

            try
            {
                Directory.CreateDirectory(tempPath);

                var document = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        SetPageDefaults(page);

                        page.Content().Element(element => CoverPage.Render(element, reportInfo, options.Cover));
                        page.Footer().Element(element => Footer.Render(element, options.Footer));
                    });

                    uint index = 0;

                    // The using declaration disposes the archive when this lambda ends, including
                    // on the cancellation return, which completes the zip before it is attached.
                    using var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create);
                    // ToBlockingEnumerable waits on each async item, so the stream is consumed
                    // synchronously inside the composition lambda.
                    foreach (var measurement in measurements.ToBlockingEnumerable())
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // This only stops composing more pages. The check after
                            // GeneratePdf turns it into a false result.
                            return;
                        }

                        ++index;

                        // A per-iteration copy, so the number captured by the page lambda stays
                        // fixed for this measurement even if the lambda runs after index has moved
                        // on.
                        var indexClosure = index;
                        var generatedImages = GetGeneratedImages(measurement, options);

                        container.Page(page =>
                        {
                            SetPageDefaults(page);

                            page.Content().Element(elementContainer => MeasurementPage.Compose(
                                elementContainer,
                                indexClosure,
                                measurement,
                                options,
                                generatedImages));
                            page.Footer().Element(element => Footer.Render(element, options.Footer));
                        });

                        if (options.IncludeFiles)
                        {
                            // Each measurement is exported on its own as a single-item array,
                            // blocking on the async result; its entry is named after the
                            // measurement's SourceIdentifier.
                            var raeExporter = new RaeFileExporter();
                    
                            var (_, fileBytes) = raeExporter.ExportMeasurementsToByteArray(
                                [measurement],
                                new RaeBinaryExportOptions
                                {
                                    Language = "en-US",
                                    IncludeFiles = true,
                                    CompressionLevel = ExportCompressionLevel.Fastest
                                }).Result;

                            var raePath = Path.Combine(tempPath, $"{measurement.Meta.SourceIdentifier}.rae");
                            File.WriteAllBytes(raePath, fileBytes);

                            archive.CreateEntryFromFile(raePath, $"{measurement.Meta.SourceIdentifier}.rae", CompressionLevel.SmallestSize);
                        }

                        // Stage 0 is composition; for example, the 3rd of 4 measurements reports
                        // 0.75.
                        progressUpdate((double)index / measurementCount, 0);
                    }
                });

                // Cancellation before rendering skips it entirely.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // If we need to add the RAE file as an attachment as well we need to export the Pdf to a temp file first, then load that file back,
                // add the attachment and export it to the final destination.
                var pdfPath = options.IncludeFiles
                                  ? Path.Combine(tempPath, "report.pdf")
                                  : filePath;

                progressUpdate.Invoke(0.0, 1);
                document.GeneratePdf(pdfPath);

                // Composition runs inside GeneratePdf, so a cancellation there leaves an incomplete PDF.
                if (cancellationToken.IsCancellationRequested)
                {
                    // Without attachments the partial PDF was written straight to filePath, so it
                    // is removed; with attachments it lies in the temp folder and goes with it.
                    if (!options.IncludeFiles && File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    return false;
                }

                progressUpdate.Invoke(1.0, 1);

                if (options.IncludeFiles)
                {
                    // Stage 2 is attaching: the rendered temp PDF is reopened, given the zip and
                    // saved under a new temp name.
                    progressUpdate.Invoke(0.0, 2);

                    var operation = DocumentOperation.LoadFile(pdfPath);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    var zipFileName = Path.GetFileName(zipFilePath);

                    operation.AddAttachment(new DocumentOperation.DocumentAttachment
                    {
                        FilePath = zipFilePath,
                        AttachmentName = zipFileName,
                        Description = "Jalsavo Appearance Elements File",
                        MimeType = "application/vnd.jalsavo.rae+binary",
                    });

                    // Saved to a separate file rather than over pdfPath, the file the operation
                    // was loaded from; the move then replaces any existing file at filePath.
                    var finalPdfPath = Path.Combine(tempPath, "report-with-attachment.pdf");
                    operation.Save(finalPdfPath);

                    File.Move(finalPdfPath, filePath, overwrite: true);
                    progressUpdate.Invoke(1.0, 2);
                }
            }
            catch (Exception ex)
            {
                // Any failure in composing, rendering, attaching or moving ends as a logged false
                // result instead of an exception.
                Log.Error(ex, "PDF export to {FilePath} failed.", filePath);
                return false;
            }
            finally
            {
                // Runs on every exit, including the early false returns; the check covers a
                // failure before the folder was created.
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, recursive: true);
                }
            }

            return true;
        }
    }
}
