using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Zalralix.Components;

/// <summary>
/// Wraps interactive chart content (e.g. an <c>EChart</c>) and keeps it sized to its
/// parent on every viewport change. Browsers do not reliably propagate cross-component
/// CSS transitions or JS-driven size changes, so charts that <c>align-self: stretch</c>
/// inside flex containers can end up at stale dimensions after the user resizes the
/// browser. This host registers its wrapper with the <c>ChartHost.razor.js</c> module
/// and asks it to resize the charts again after each later render.
/// </summary>
public partial class ChartHost : ComponentBase, IAsyncDisposable
{
    private ElementReference _hostRef;
    private IJSObjectReference? _module;
    private const string ModulePath = "./_content/Zalralix/Components/ChartHost.razor.js";

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>Additional CSS classes for the wrapper.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>Inline CSS for the wrapper (e.g. <c>height: 160px</c>).</summary>
    [Parameter]
    public string? Style { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                // The module is imported only on the first render, once the wrapper element exists
                // and the reference is bound.
                _module = await Js.InvokeAsync<IJSObjectReference>("import", ModulePath);
                // If the import throws before assignment, the module stays null and later renders
                // and disposal do nothing.
                await _module.InvokeVoidAsync("register", _hostRef);
            }
            else if (_module != null)
            {
                // Catch the case where the children mount AFTER the wrapper did
                // its initial layout (e.g. signal charts loaded once data lands).
                await _module.InvokeVoidAsync("resizeNow", _hostRef);
            }
        }
        catch (JSDisconnectedException) { /* circuit closed during shutdown */ }
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing was registered if the first render never completed the import, so there is
        // nothing to undo.
        if (_module is null) return;
        try
        {
            // Unregister runs before the module is disposed, because the call needs a live module
            // reference.
            await _module.InvokeVoidAsync("unregister", _hostRef);
            await _module.DisposeAsync();
        }
        catch (JSDisconnectedException) { /* circuit already torn down */ }
        catch (ObjectDisposedException) { /* module already disposed */ }

        // Cleared even after a failed teardown so a second DisposeAsync returns early.
        _module = null;
    }
}
