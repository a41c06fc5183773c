/*
 * Draws a 3D scatter of colour points through a JavaScript module and keeps the selected point in
 * sync in both directions. After each render it compares the current parameters with what was last
 * sent and picks one of three actions: send everything again, send only the selection, or do
 * nothing. The module is loaded on first use. On the first render a .NET reference is handed to
 * it, so a picked point comes back through OnPointPicked as a SelectedChanged callback. Disposal
 * releases the module's resources for the host element before releasing the .NET reference.
 */
using CorUI;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Services;

namespace Zalralix.Components;
public class ColourDistribution3DView: ComponentBase, IAsyncDisposable {
    /// <summary>
    /// The same attribute value is put on every element this component renders.
    /// </summary>
    private const string Scope = "b-dni88n2qck";

    [Inject]
    private IStringLocalizer<Global> L { get; set; } = null!;
    
    [Inject]
    private IJSRuntime Js { get; set; } = null!;
    
    [Parameter, EditorRequired]
    public IReadOnlyList<ColourPoint> Points { get; set; } = [];
    
    [Parameter]
    public IReadOnlyList<ColourMarker> Markers { get; set; } = [];
    
    [Parameter]
    public (string X, string Y, string Z) Names { get; set; } = ("L*", "a*", "b*");

    [Parameter]
    public (double? X, double? Y, double? Z) Mean { get; set; }

    [Parameter]
    public ColourAxis ChromaAxis { get; set; }

    [Parameter]
    public ColourAxis LightnessAxis { get; set; }

    [Parameter]
    public int? Selected { get; set; }

    [Parameter]
    public EventCallback<int?> SelectedChanged { get; set; }

    /// <summary>
    /// Filled when the inner div renders. Every module call uses it to say which scene it means.
    /// </summary>
    private ElementReference _hostRef;
    private IJSObjectReference? _jsModule;
    private DotNetObjectReference<ColourDistribution3DView>? _objRef;
    /// <summary>
    /// Snapshots of what was last sent to JavaScript. They are set only after the calls succeed, so
    /// a failed send is tried again on the next render.
    /// </summary>
    private IReadOnlyList<ColourPoint>? _renderedPoints;
    private ((double? X, double? Y, double? Z) Mean, (string X, string Y, string Z) Names, ColourAxis ChromaAxis, ColourAxis LightnessAxis, IReadOnlyList<ColourMarker> Markers)? _renderedFrame;
    private int? _renderedSelection;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "colour-3d-wrap");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "colour-3d");
        builder.AddAttribute(5, Scope);
        builder.AddElementReferenceCapture(6, host => _hostRef = host);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n\n    ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "colour-3d-controls");
        builder.AddAttribute(10, Scope);
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "icon");
        builder.AddAttribute(14, "title", L["Reset view"].Value);
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetCamera));
        builder.AddAttribute(16, Scope);
        builder.OpenComponent<LucideIcon>(17);
        builder.AddComponentParameter(18, "Name", "rotate-ccw");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender) {
        var frame = (Mean, Names, ChromaAxis, LightnessAxis, Markers);
        bool needsFullRender;
        // Points are compared by reference, so changing a list in place does not trigger a resend.
        if (firstRender || !ReferenceEquals(_renderedPoints, Points) || _renderedFrame is null) {
            needsFullRender = true;
        }
        else {
            var rendered = _renderedFrame.Value; var next = frame;
            // Markers are compared by reference too. The other fields are compared by value.
            needsFullRender = rendered.Mean.X != next.Mean.X || rendered.Mean.Y != next.Mean.Y || rendered.Mean.Z != next.Mean.Z
                              || rendered.Names.X != next.Names.X || rendered.Names.Y != next.Names.Y || rendered.Names.Z != next.Names.Z
                              || rendered.Markers != next.Markers
                              || rendered.ChromaAxis != next.ChromaAxis || rendered.LightnessAxis != next.LightnessAxis;
        }
        // When nothing in the frame changed and the selection is also unchanged, JavaScript is not
        // called at all.
        if (!needsFullRender && _renderedSelection == Selected) {
            return;
        }

        // JavaScript errors are ignored here, so a failure never breaks rendering.
        try {
            _jsModule ??= await Js.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Zalralix/Components/ColourDistribution3DView.razor.js");
            if (needsFullRender) {
                await _jsModule.InvokeVoidAsync("render", _hostRef, BuildPayload());
                _renderedPoints = Points;
                _renderedFrame = frame;
                // The callback is registered only on the first render. The full payload already
                // carries the selection, so no separate setSelection call is needed.
                if (firstRender) {
                    _objRef ??= DotNetObjectReference.Create(this);
                    await _jsModule.InvokeVoidAsync("setCallback", _hostRef, _objRef);
                }
            }
            else {
                await _jsModule.InvokeVoidAsync("setSelection", _hostRef, Selected ?? -1);
            }

            _renderedSelection = Selected;
        }
        catch { }
    }

    /// <summary>
    /// An index outside Points, such as -1 or Points.Count, clears the selection by reporting null.
    /// InvokeAsync runs the callback on the component's dispatcher.
    /// </summary>
    [JSInvokable]
    public Task OnPointPicked(int index)
        => InvokeAsync(() => SelectedChanged.InvokeAsync(index < 0 || index >= Points.Count ? null : index));

    private async Task ResetCamera() {
        if (_jsModule is null) return;
        try { await _jsModule.InvokeVoidAsync("resetCamera", _hostRef); } catch { }
    }

    private object BuildPayload() {
        // Packs the points into flat arrays of three values per point. For example, with 2 points
        // each array has length 6, and point 1 fills indices 3 to 5. Positions are stored in the
        // order A, L, B.
        var pos = new float[Points.Count * 3];
        var col = new byte[Points.Count * 3];
        for (var i = 0; i < Points.Count; i++) {
            var p = Points[i];
            pos[i * 3] = (float)p.A; pos[i * 3 + 1] = (float)p.L; pos[i * 3 + 2] = (float)p.B;
            col[i * 3] = p.Red; col[i * 3 + 1] = p.Green; col[i * 3 + 2] = p.Blue;
        }
        return new {
            p = pos, c = col,
            m = Mean.X is double mx && Mean.Y is double my && Mean.Z is double mz
                ? new[] { my, mx, mz } : null,
            markers = Markers.Select(marker => new { x = marker.A, y = marker.L, z = marker.B, fill = marker.Fill, outline = marker.Outline, reference = marker.Reference }).ToList(),
            n = new { x = Names.X, y = Names.Y, z = Names.Z },
            chroma = Axis(ChromaAxis), lightness = Axis(LightnessAxis),
            selected = Selected ?? -1
        };
    }

    private static object Axis(ColourAxis axis) {
        var ticks = new List<object>();
        // A Step of zero or less gives no ticks, only the range.
        if (axis.Step > 0) {
            // The small margin of Step × 1e-6 keeps Max included despite floating-point drift as
            // steps are added. For example, Min 0, Max 100, Step 25 gives ticks at 0, 25, 50, 75
            // and 100. Labels are rounded to whole numbers in the current culture.
            for (var v = axis.Min; v <= axis.Max + axis.Step * 1e-6; v += axis.Step)
                ticks.Add(new { value = v, label = v.ToString("0", System.Globalization.CultureInfo.CurrentCulture) });
        }

        return new { min = axis.Min, max = axis.Max, ticks };
    }

    public async ValueTask DisposeAsync() {
        // Errors while disposing are ignored. The .NET reference below is disposed whatever
        // happens.
        try {
            if (_jsModule is not null) {
                await _jsModule.InvokeVoidAsync("dispose", _hostRef);
                await _jsModule.DisposeAsync();
                _jsModule = null;
            }
        }
        catch {
        }

        _objRef?.Dispose();
        _objRef = null;
    }
}
