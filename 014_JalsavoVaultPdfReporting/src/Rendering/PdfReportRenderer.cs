/*
 * Turns a PdfReport into PDF bytes: the composer builds HTML from the report and template package,
 * then the template's page settings and expanded header and footer lines go into an
 * HtmlToPdfRequest that the host engine prints. RenderToFileAsync wraps RenderAsync and writes the
 * returned bytes to disk. Progress is reported at 0.05 before composing, 0.25 after it and 1.0
 * once the engine returns, with no steps in between. ComposeHtml gives the same HTML without
 * needing an engine.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.Vault.PdfReporting.Composition;
using Jalsavo.Vault.PdfReporting.Model;
using Jalsavo.Vault.PdfReporting.Templates;

namespace Jalsavo.Vault.PdfReporting.Rendering;

/// <summary>
/// Renders a <see cref="PdfReport"/> to PDF bytes using a host-provided
/// <see cref="IHtmlToPdfEngine"/>.
/// </summary>
public class PdfReportRenderer
{
    /// <summary>
    /// Null when the renderer is built without an engine; RenderAsync then throws before composing
    /// anything, while ComposeHtml still works.
    /// </summary>
    private IHtmlToPdfEngine? _engine;
    private readonly PdfHtmlComposer _composer = new();
    /// <summary>
    /// Shared by every render and passed as the engine's wait limit for the page's ready flag.
    /// </summary>
    private static readonly TimeSpan ChartsReadyTimeout = TimeSpan.FromSeconds(60);

    public PdfReportRenderer(IHtmlToPdfEngine? engine = null)
    {
        _engine = engine;
    }

    /// <summary>Renders the report and writes the PDF to a file.</summary>
    public async Task RenderToFileAsync(PdfReport report, PdfTemplatePackage package, string outputPath,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var data = await RenderAsync(report, package, progress, cancellationToken);
        await File.WriteAllBytesAsync(outputPath, data, cancellationToken);
    }

    /// <summary>Renders the report and returns the PDF bytes.</summary>
    public async Task<byte[]> RenderAsync(PdfReport report, PdfTemplatePackage package,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        if (_engine is null)
            throw new InvalidOperationException(
                "No IHtmlToPdfEngine is registered. Hosts must provide one (e.g. the WebView2-based engine on " +
                "Windows or the WKWebView one on macOS) to export PDFs.");

        progress?.Report(0.05);
        var html = _composer.Compose(report, package);
        progress?.Report(0.25);

        // Checked once between composing and the engine call; the same token is also handed to the
        // engine and to the file write.
        cancellationToken.ThrowIfCancellationRequested();

        var template = package.Template;
        var page = template.Page;
        var request = new HtmlToPdfRequest
        {
            Html = html,
            Format = page.Format,
            Landscape = page.Landscape,
            MarginTopMm = page.MarginTopMm,
            MarginBottomMm = page.MarginBottomMm,
            MarginLeftMm = page.MarginLeftMm,
            MarginRightMm = page.MarginRightMm,
            Header = BuildLine(template.Header, template, report.Info),
            Footer = BuildLine(template.Footer, template, report.Info),
            // Waits for the page to signal readiness before printing; times out instead of hanging forever.
            ReadyExpression = "window.__pdfReady === true",
            ReadyTimeout = ChartsReadyTimeout,
        };

        var data = await _engine.RenderAsync(request, cancellationToken);
        progress?.Report(1.0);
        return data;
    }

    /// <summary>Returns the composed HTML without rendering — handy for debugging templates.</summary>
    public string ComposeHtml(PdfReport report, PdfTemplatePackage package) => _composer.Compose(report, package);

    private static PdfHeaderFooterLine? BuildLine(PdfHeaderFooterConfig config, PdfTemplate template, PdfDocumentInfo info)
    {
        // A hidden header or footer becomes a null line in the request rather than an empty one.
        if (!config.Show) return null;
        return new PdfHeaderFooterLine(
            Expand(config.LeftText),
            Expand(config.CenterText),
            Expand(config.RightText),
            template.Tokens.MutedColor);

        string Expand(string text)
        {
            // Null or empty text gives an empty string. Placeholders are swapped in order, a null
            // subtitle becomes empty, and the date is written as year-month-day, so "{title}
            // {date}" with title "Run A" becomes "Run A " followed by the creation date.
            if (string.IsNullOrEmpty(text)) return "";
            return text
                .Replace("{title}", info.Title)
                .Replace("{subtitle}", info.Subtitle ?? "")
                .Replace("{date}", info.CreatedAt.ToString("yyyy-MM-dd"));
        }
    }
}
