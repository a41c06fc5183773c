using System.Threading;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace CorUI.Services;

/// <summary>
/// Abstraction for opening a clicked hyperlink, since web-host navigation and desktop
/// process invocation require different APIs.
/// </summary>
public interface IExternalLinkService
{
    /// <summary>
    /// Opens the specified link target, returning <c>false</c> if it could not be opened.
    /// </summary>
    Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default);
}

/// <summary>
/// Web host implementation that opens links through the browser host.
/// </summary>
public sealed class WebExternalLinkService : IExternalLinkService
{
    private readonly IJSRuntime _js;

    /// <summary>
    /// Creates the link service with the JavaScript runtime used to open browser tabs.
    /// </summary>
    public WebExternalLinkService(IJSRuntime js)
    {
        _js = js;
    }

    /// <inheritdoc/>
    public async Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace URL returns false without calling into the browser.
        if (string.IsNullOrWhiteSpace(url)) return false;
        try
        {
            // "noopener,noreferrer" stops the opened page from reaching this window and from
            // seeing the referring URL.
            await _js.InvokeVoidAsync("window.open", cancellationToken, url, "_blank", "noopener,noreferrer");
            return true;
        }
        catch (Exception)
        {
            // Any failure, cancellation included, is reported as false rather than thrown.
            return false;
        }
    }
}
