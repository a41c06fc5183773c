/*
 * Draws an overlay's shapes as SVG rectangles, leaving out hidden groups and marking selected
 * shapes. When a click callback is set, the first render loads a JavaScript module and attaches it
 * to the svg element with a .NET reference. The script calls Clicked, which hit-tests the shapes
 * and raises the callback on the component's dispatcher. DisposeAsync detaches the script and
 * releases both references.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Zalralix.Services;

namespace Zalralix.Components;

public class ShapeOverlayLayer : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Captured on render and passed to the script's attach and detach calls.
    /// </summary>
    private ElementReference _svg;
    private IJSObjectReference? _module;
    private DotNetObjectReference<ShapeOverlayLayer>? _reference;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    [Parameter,EditorRequired]
    public ShapeOverlay Overlay { get; set; } = default!;

    /// <summary>Groups to leave out of the drawing.</summary>
    [Parameter]
    public IReadOnlySet<string>? HiddenGroups { get; set; }

    /// <summary>Shapes highlighted as selected, by <see cref="ShapeOverlays.Key"/>.</summary>
    [Parameter]
    public IReadOnlySet<string>? Selected { get; set; }

    [Parameter]
    public string Align { get; set; } = "xMidYMid";

    /// <summary>Tooltip for a shape — defaults to group and label.</summary>
    [Parameter]
    public Func<OverlayShape,string?>? Tooltip { get; set; }

    /// <summary>Wires clicks on the shapes to this callback, which gets the shapes under the click and whether
    /// shift was held.</summary>
    [Parameter]
    public EventCallback<ShapeClick> OnShapesClicked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0,"svg");
        builder.AddAttribute(1,"class","shape-overlay " + (OnShapesClicked.HasDelegate ? "clickable" : ""));
        builder.AddAttribute(2,"viewBox",$"0 0 {Overlay.Width} {Overlay.Height}");
        // The "meet" suffix scales the whole viewBox to fit while keeping its aspect ratio.
        builder.AddAttribute(3,"preserveAspectRatio",Align + " meet");
        builder.AddElementReferenceCapture(4,element => _svg = element);
        foreach (var shape in Overlay.Shapes.Where(drawn => ShapeOverlays.IsDrawn(drawn,HiddenGroups,Selected)))
        {
            builder.OpenElement(5,"rect");
            builder.AddAttribute(6,"class",GroupClass(shape.Group) + " " + (Selected?.Contains(ShapeOverlays.Key(shape)) == true ? "selected" : ""));
            builder.AddAttribute(7,"x",(object)shape.X);
            builder.AddAttribute(8,"y",(object)shape.Y);
            builder.AddAttribute(9,"width",(object)shape.Width);
            builder.AddAttribute(10,"height",(object)shape.Height);
            builder.OpenElement(11,"title");
            builder.AddContent(12,Tooltip?.Invoke(shape) ?? shape.Group + ": " + shape.Label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Wiring happens only on the first render; a callback first supplied on a later render
        // gets no click handler.
        if (!firstRender || !OnShapesClicked.HasDelegate)
            return;
        try
        {
            _reference = DotNetObjectReference.Create(this);
            _module = await Js.InvokeAsync<IJSObjectReference>("import",
                "./_content/Zalralix/Components/ShapeOverlayLayer.razor.js");
            await _module.InvokeVoidAsync("attach",_svg,_reference);
        }
        catch (JSDisconnectedException) { }
    }

    [JSInvokable]
    public Task Clicked(double x,double y,bool shift)
    {
        var shapes = ShapeOverlays.HitTest(Overlay,x,y,HiddenGroups,Selected);
        // Clicks that hit nothing raise no callback; hits are dispatched through InvokeAsync onto
        // the renderer's context.
        return shapes.Count == 0 ? Task.CompletedTask : InvokeAsync(() => OnShapesClicked.InvokeAsync(new ShapeClick(shapes,shift)));
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_module is not null)
            {
                await _module.InvokeVoidAsync("detach",_svg);
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException) { }
        // The .NET reference is disposed outside the try, so it is released even after a
        // disconnect.
        _reference?.Dispose();
    }

    private string GroupClass(string group) =>
        $"group-{Math.Max(0,ShapeOverlays.Groups(Overlay).ToList().IndexOf(group)) % 4}";
}
