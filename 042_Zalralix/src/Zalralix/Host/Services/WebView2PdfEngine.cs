/*
 * Renders report HTML to PDF bytes on the WPF dispatcher thread. The HTML is written to
 * report.html in a new temporary folder and loaded into a WebView2 controller made from the
 * hosting service's environment. The engine optionally polls until a readiness script holds, then
 * prints report.pdf with paper size and margins converted from millimetres to inches. Each call
 * owns its folder and controller, and finally closes and deletes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CorUI.Wpf;
using Jalsavo.Vault.PdfReporting.Rendering;
using Microsoft.Web.WebView2.Core;

namespace Zalralix.Host.Services;

/// <summary>
/// Prints report HTML to PDF in a hidden WebView2 on the UI thread, with the application's WebView2
/// environment. Windows only.
/// </summary>
public sealed class WebView2PdfEngine(WebView2HostingService hosting) : IHtmlToPdfEngine
{
    /// <summary>
    /// Print settings take inches, so each millimetre value is divided by this: 210 mm gives about
    /// 8.27 in, and a 10 mm margin about 0.39 in.
    /// </summary>
    private const double MillimetresPerInch = 25.4;

    /// <summary>A message-only window as parent: the view is never shown.</summary>
    private static readonly IntPtr MessageOnlyParent = new(-3);

    /// <summary>
    /// Render is async, so InvokeAsync yields a task of a task. Unwrap gives the caller the inner
    /// one, which finishes only once the PDF bytes are read. The controller and its view are
    /// created and used only on the dispatcher thread.
    /// </summary>
    public Task<byte[]> RenderAsync(HtmlToPdfRequest request, CancellationToken cancellationToken = default)
        => Application.Current.Dispatcher.InvokeAsync(() => Render(request, cancellationToken)).Task.Unwrap();

    private async Task<byte[]> Render(HtmlToPdfRequest request, CancellationToken cancellationToken)
    {
        // The page is loaded from a file: NavigateToString refuses documents over 2 MB, and reports
        // carry their images inline.
        var folder = Directory.CreateTempSubdirectory("zalralix-pdf-");
        var htmlPath = Path.Combine(folder.FullName, "report.html");
        var pdfPath = Path.Combine(folder.FullName, "report.pdf");
        CoreWebView2Controller? controller = null;
        try
        {
            await File.WriteAllTextAsync(htmlPath, request.Html, cancellationToken);
            var environment = await hosting.GetEnvironmentAsync();
            controller = await environment.CreateCoreWebView2ControllerAsync(MessageOnlyParent);
            var view = controller.CoreWebView2;

            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            view.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            view.Navigate(new Uri(htmlPath).AbsoluteUri);
            // A navigation that completes with IsSuccess false gives false here. No completion
            // within ReadyTimeout throws TimeoutException from WaitAsync instead.
            if (!await loaded.Task.WaitAsync(request.ReadyTimeout, cancellationToken))
            {
                throw new InvalidOperationException("The report page could not be loaded for printing.");
            }

            if (request.ReadyExpression is { } ready)
            {
                // The readiness wait gets its own full ReadyTimeout after loading, so with a 30 s
                // timeout the page may take about 60 s in all before printing.
                var deadline = DateTime.UtcNow + request.ReadyTimeout;
                // !!() turns any truthy result into true, and ExecuteScriptAsync returns the
                // result as JSON text, so only the string true ends the loop; the script reruns
                // every 100 ms.
                while (await view.ExecuteScriptAsync($"!!({ready})") != "true")
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        throw new TimeoutException("The report page did not become ready for printing.");
                    }

                    await Task.Delay(100, cancellationToken);
                }
            }

            var (widthMm, heightMm) = PdfPaperFormat.SizeMm(request.Format);
            var settings = environment.CreatePrintSettings();
            settings.Orientation = request.Landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
            settings.PageWidth = widthMm / MillimetresPerInch;
            settings.PageHeight = heightMm / MillimetresPerInch;
            settings.MarginTop = request.MarginTopMm / MillimetresPerInch;
            settings.MarginBottom = request.MarginBottomMm / MillimetresPerInch;
            settings.MarginLeft = request.MarginLeftMm / MillimetresPerInch;
            settings.MarginRight = request.MarginRightMm / MillimetresPerInch;
            settings.ShouldPrintBackgrounds = true;
            // WebView2 prints one header text and one footer text, with the page numbers of its own.
            settings.ShouldPrintHeaderAndFooter = request.Header is not null || request.Footer is not null;
            settings.HeaderTitle = BandText(request.Header);
            settings.FooterUri = BandText(request.Footer);

            if (!await view.PrintToPdfAsync(pdfPath, settings))
            {
                throw new InvalidOperationException("WebView2 could not print the report.");
            }

            return await File.ReadAllBytesAsync(pdfPath, cancellationToken);
        }
        finally
        {
            controller?.Close();
            try
            {
                // An IOException from the delete is ignored, so a folder still in use stays behind
                // rather than replacing the result or the exception from try.
                folder.Delete(true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// A missing band becomes one space; otherwise blank parts are dropped, the page tokens removed
    /// and the rest joined by three spaces, so Left Report, Center empty, Right Page {page} of
    /// {pages} gives Report   Page  of.
    /// </summary>
    private static string BandText(PdfHeaderFooterLine? line) => line is null
        ? " "
        : string.Join("   ", new[] { line.Left, line.Center, line.Right }
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Select(text => text.Replace("{page}", "").Replace("{pages}", "").Trim()));
}
