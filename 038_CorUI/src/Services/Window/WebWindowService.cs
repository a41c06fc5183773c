using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CorUI.Services.Window;

/// <summary>
/// Web host window service: opening a window opens its content path in a new browser tab;
/// closing, hiding and showing are no-ops.
/// </summary>
public sealed class WebWindowService : IWindowService, IWindowVisibilityController
{
    private readonly IJSRuntime _jsRuntime;
    private readonly NavigationManager _navigationManager;

    public WebWindowService(IJSRuntime jsRuntime, NavigationManager navigationManager)
    {
        _jsRuntime = jsRuntime;
        _navigationManager = navigationManager;
        // Hands this instance to CorWindow.Initialize during construction.
        CorWindow.Initialize(this);
    }

    public async Task OpenWindow(WindowConfiguration config, bool asMainWindow = false)
    {
        // A blank content path opens the app root.
        var path = string.IsNullOrWhiteSpace(config.ContentPath) ? "/" : config.ContentPath;
        // Relative paths resolve against the app's base URI, so the new tab loads this same app.
        var url = _navigationManager.ToAbsoluteUri(path).ToString();
        try
        {
            // asMainWindow is ignored; every open becomes a new tab.
            await _jsRuntime.InvokeVoidAsync("open", url, "_blank");
        }
        catch
        {
            // The browser may block or fail the popup; nothing to do here.
        }
    }

    /// <summary>
    /// No window ids are kept here, so close, hide and show have nothing to act on.
    /// </summary>
    public Task CloseWindow(string windowId) => Task.CompletedTask;

    public Task HideWindow(string windowId) => Task.CompletedTask;

    public Task ShowWindow(string windowId) => Task.CompletedTask;
}
