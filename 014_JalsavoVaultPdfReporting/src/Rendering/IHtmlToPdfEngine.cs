/*
 * Abstraction that turns an HTML-to-PDF request into PDF bytes asynchronously.
 */
namespace Jalsavo.Vault.PdfReporting.Rendering;

public interface IHtmlToPdfEngine
{
    Task<byte[]> RenderAsync(HtmlToPdfRequest request, CancellationToken cancellationToken = default);
}
