/*
 * Runs the PDF export on one composite measurement that holds a gloss value, an RGB colour list
 * and a PNG camera file. It then opens the written file with PdfSharp and searches the raw page
 * content streams for the expected text. The config also lists a haze field that the measurement
 * lacks, adds a footer and a cover, and supplies one generated image through a callback. Further
 * tests attach the measurements as an archive, and expect false, not an exception, when the target
 * folder does not exist.
 */
using System.ComponentModel;
using System.Text;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using PdfExport;
using PdfSharp.Pdf;
using PdfReference = PdfSharp.Pdf.Advanced.PdfReference;
using PdfSharp.Pdf.IO;

namespace Vault.Tests;

public class PdfExportTests
{
    /// <summary>A 1x1 red PNG.</summary>
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

    /// <summary>
    /// Its public properties appear on the cover as label and value pairs, and DisplayName replaces
    /// the property name as the label, as the Operator assertion shows.
    /// </summary>
    private sealed class GeneralInformation
    {
        [DisplayName("Operator")] public string Person { get; init; } = "J. Doe";
        public string Project { get; init; } = "Demo Book";
    }

    /// <summary>
    /// Yields a single measurement; the final await of an already completed task adds no delay.
    /// </summary>
    private static async IAsyncEnumerable<MeasurementComponentMetaTuple> Measurements()
    {
        yield return new MeasurementComponentMetaTuple
        {
            Meta = new MeasurementMeta { Name = "Panel A", SourceIdentifier = "S-1" },
            Component = new MeasurementComponent
            {
                Type = MeasurementTypes.Composite,
                Components =
                [
                    new MeasurementComponent { Type = MeasurementTypes.Custom, Name = "gloss", Data = new SingleMeasurementData { Value = 87.25 } },
                    new MeasurementComponent { Type = MeasurementTypes.Custom, Name = "colour", Data = new SingleMeasurementData { Value = new List<double> { 255, 128, 0 } } },
                    new MeasurementComponent { Type = MeasurementTypes.File, Name = "camera", Data = new FileBinaryData { FileIdentifier = "f", MimeType = "image/png", BinaryData = Png } },
                ],
            },
        };
        await Task.CompletedTask;
    }

    private static PdfConfig Config(bool includeFiles = false) => new(
        [new PdfData("gloss", "Gloss 60", "GU"), new PdfColorData("colour", "Colour"), new PdfData("haze", "Haze")],
        [new PdfImage("camera", "Camera image")],
        includeFiles,
        QuestPDF.Infrastructure.ImageCompressionQuality.High,
        new PdfFooter(Png, "https://example.invalid", "Footer text"),
        new PdfCover("Gloss Report"),
        _ => [new PdfGeneratedImage("Histogram", Png)]);

    /// <summary>
    /// Joins the page's content streams, resolving indirect references, and decodes them as
    /// Latin-1. Text operands then show as literal strings in parentheses, which is why the
    /// assertions wrap their text in brackets.
    /// </summary>
    private static string PageText(PdfPage page) =>
        string.Concat(page.Contents.Elements.Select(item => item is PdfReference reference ? reference.Value : item)
            .OfType<PdfDictionary>().Select(stream => Encoding.Latin1.GetString(stream.Stream.UnfilteredValue)));

    [Fact]
    public void Pdf_report_holds_cover_metric_table_images_and_footer()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pdf-tests").FullName, "report.pdf");
        var progress = new List<(double, int)>();

        Assert.True(PdfExport.PdfExport.Generate(new GeneralInformation(), Measurements(), path, Config(), 1, (done, stage) => progress.Add((done, stage)), CancellationToken.None));

        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // The cover plus one page for the single measurement.
        Assert.Equal(2, document.PageCount);
        var cover = PageText(document.Pages[0]);
        var page = PageText(document.Pages[1]);
        Assert.Contains("(Gloss Report)", cover);
        Assert.Contains("(Operator:)", cover);
        Assert.Contains("(J. Doe)", cover);
        Assert.Contains("(1/2)", cover);
        Assert.Contains("(1. Panel A)", page);
        Assert.Contains("(87.25 GU)", page);
        // The colour list 255, 128, 0 is printed as its RGB components and as the hex form FF8000.
        Assert.Contains("( R: 255; G: 128; B: 0; #FF8000)", page);
        // The haze field has no data in the measurement, so it prints as a dash.
        Assert.Contains("( - )", page);
        Assert.Contains("(Camera image)", page);
        Assert.Contains("(Histogram)", page);
        Assert.Contains("(Footer text)", page);
        // Camera image, generated image and footer logo.
        Assert.Equal(3, page.Split(" Do ").Length - 1);
        // Progress arrives as pairs of fraction and stage: stage 0 completes, then stage 1 is
        // reported at 0 and again at 1.
        Assert.Equal([(1.0, 0), (0.0, 1), (1.0, 1)], progress);
        // The document is disposed before the folder is deleted so the file is no longer held
        // open; the using declaration alone would release it only at the end of the method.
        document.Dispose();
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void With_files_the_measurements_are_attached_as_an_archive()
    {
        var folder = Directory.CreateTempSubdirectory("pdf-tests").FullName;
        var path = Path.Combine(folder, "report.pdf");

        Assert.True(PdfExport.PdfExport.Generate(new GeneralInformation(), Measurements(), path, Config(includeFiles: true), 1, (_, _) => { }, CancellationToken.None));

        using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(2, document.PageCount);
            // The archive is found by its file name in the raw bytes of the PDF, without parsing
            // the attachments.
            Assert.Contains("export.raa", Encoding.Latin1.GetString(File.ReadAllBytes(path)));
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void A_report_that_cannot_be_written_reports_failure()
    {
        // The path sits under a random folder that is never created, so the write fails.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "missing", "report.pdf");
        Assert.False(PdfExport.PdfExport.Generate(new GeneralInformation(), Measurements(), path, Config(), 1, (_, _) => { }, CancellationToken.None));
    }
}
