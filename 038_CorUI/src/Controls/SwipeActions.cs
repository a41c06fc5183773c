/*
 * Wraps content and an actions panel in one root element and delegates the swipe behaviour to a
 * JavaScript module. The module is imported and the root registered only after the first render,
 * because the element reference is empty before then. Disposal unregisters the root and releases
 * the module, ignoring a circuit that has already disconnected.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace CorUI.Controls;

public class SwipeActions: ComponentBase, IAsyncDisposable
{
    private ElementReference _root;
    /// <summary>
    /// Stays null until the first render's import finishes; DisposeAsync checks for this.
    /// </summary>
    private IJSObjectReference _module;

    [Parameter, EditorRequired] public required RenderFragment ChildContent { get; set; }
    [Parameter, EditorRequired] public required RenderFragment Actions { get; set; }
    [Parameter] public bool RevealOnHover { get; set; }

    [Inject] private IJSRuntime Js { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cor-swipe " + (RevealOnHover ? "cor-swipe-hover-reveal" : ""));
        __builder.AddAttribute(2, "b-l5dzu1f1ux");
        // Captures the root element for the module; it is valid only after rendering.
        __builder.AddElementReferenceCapture(3, (__value) => _root = __value);
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "cor-swipe-content");
        __builder.AddAttribute(6, "b-l5dzu1f1ux");
        __builder.AddContent(7, ChildContent);
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n    ");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "cor-swipe-actions");
        __builder.AddAttribute(11, "b-l5dzu1f1ux");
        __builder.AddContent(12, Actions);
        __builder.CloseElement();
        __builder.CloseElement();
    }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders must not import or register again.
        if (!firstRender) return;
        _module = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/CorUI/Controls/SwipeActions.razor.js");
        await _module.InvokeVoidAsync("register", _root);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_module is not null)
            {
                await _module.InvokeVoidAsync("unregister", _root);
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException) { }
    }
}
