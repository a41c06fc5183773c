/*
 * Builds reports from the sample report and the default template package. ComposeHtml returns the
 * full HTML with the templates expanded, while RenderAsync hands the HTML to an HTML-to-PDF
 * engine. The tests check the composed markup, and that rendering throws without an engine, with
 * an unknown section, or with a template that fails to parse. They also check that page format,
 * orientation, header and footer reach the engine.
 */
using Jalsavo.Vault.PdfReporting;
using Jalsavo.Vault.PdfReporting.Rendering;
using Jalsavo.Vault.PdfReporting.Templates;

namespace Vault.Tests;

public class ReportTests
{
    [Fact]
    public void Report_html_is_composed_from_the_embedded_templates()
    {
        var html = new PdfReportRenderer().ComposeHtml(PdfSampleReport.Create(), PdfDefaultTemplate.CreatePackage());

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<h1>Measurement Report</h1>", html);
        Assert.Contains("ACME Coatings Ltd", html);
        Assert.Contains("Generated on 2026-01-15 14:30", html);
        // Counts the headings by splitting the HTML: n occurrences give n + 1 pieces.
        Assert.Equal(2, html.Split("<h2>#").Length - 1);
        Assert.Contains("<span class=\"value\">87.20</span><span class=\"unit\">GU</span>", html);
        Assert.Contains("repeat(2, 1fr)", html);
        Assert.Contains("class=\"chart\" style=\"height: 75mm\" data-options=\"{", html);
        Assert.Contains("src=\"data:image/svg+xml;base64,", html);
        Assert.Contains("width: 178mm", html);
        Assert.Contains("font-family: 'Segoe UI'", html);
        Assert.Contains("echarts", html);
        Assert.Contains("window.__pdfReady = true", html);
        // No leftover double braces means every template placeholder was expanded.
        Assert.DoesNotContain("{{", html);
    }

    [Fact]
    public async Task Rendering_needs_an_engine_and_bad_templates_are_refused()
    {
        var report = PdfSampleReport.Create();
        // The parameterless renderer has no engine, so RenderAsync throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new PdfReportRenderer().RenderAsync(report, PdfDefaultTemplate.CreatePackage()));

        var unknownSection = new PdfTemplatePackage { Template = new PdfTemplate { Id = "t", Name = "t", Sections = [new() { Key = "custom" }] } };
        // Scriban wraps the loader's error in its own runtime exception.
        Assert.IsType<InvalidDataException>(Assert.ThrowsAny<Exception>(() => new PdfReportRenderer().ComposeHtml(report, unknownSection)).InnerException);

        var broken = new PdfTemplatePackage { Template = new PdfTemplate { Id = "t", Name = "t", HtmlOverrides = new() { ["document"] = "{{ for x in }}" } } };
        Assert.Throws<InvalidDataException>(() => new PdfReportRenderer().ComposeHtml(report, broken));
    }

    [Fact]
    public async Task The_engine_receives_page_setup_and_expanded_header_and_footer()
    {
        var engine = new RecordingEngine();
        // The with expression copies the default package but swaps its template for one that only
        // sets a Letter page in landscape.
        var package = PdfDefaultTemplate.CreatePackage() with { Template = new PdfTemplate { Id = "t", Name = "t", Page = new PdfPageSetup { Format = "Letter", Landscape = true } } };

        Assert.Equal([1, 2, 3], await new PdfReportRenderer(engine).RenderAsync(PdfSampleReport.Create(), package));

        Assert.Equal("Letter", engine.Request!.Format);
        Assert.True(engine.Request.Landscape);
        Assert.Equal(new PdfHeaderFooterLine("Measurement Report", "", "2026-01-15", "#6B7785"), engine.Request.Header);
        Assert.Equal("{page} / {pages}", engine.Request.Footer!.Right);
        // Letter paper is 279.4 mm on its long side, which is the page width in landscape; the
        // expected content width subtracts 32 mm for the margins.
        Assert.Equal(279.4 - 32, Jalsavo.Vault.PdfReporting.Composition.PdfHtmlComposer.ContentWidthMm(package.Template.Page), 3);
    }

    /// <summary>
    /// Test double that stores the request it receives and returns fixed bytes, so the test can
    /// inspect what the renderer sent.
    /// </summary>
    private sealed class RecordingEngine : IHtmlToPdfEngine
    {
        public HtmlToPdfRequest? Request { get; private set; }

        public Task<byte[]> RenderAsync(HtmlToPdfRequest request, CancellationToken cancellationToken = default)
        {
            Request = request;
            return Task.FromResult<byte[]>([1, 2, 3]);
        }
    }
}
