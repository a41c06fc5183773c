/*
 * Hosts an image annotation editor whose drawing runs in a JavaScript module, while this class
 * keeps the toolbar state (tool, color, stroke width) and forwards each change to the module,
 * keyed by the canvas element. OnReady imports the module once and calls init with the image URL,
 * existing annotations, rotation, color and width. It also passes a .NET object reference, so the
 * JSInvokable OnImageReady can clear the loading flag. Done asks the module to commit and raises
 * Saved with the result; Cancel raises Cancelled unless a save is running. Disposal tears down the
 * module and then the object reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CorUI.Controls;

public partial class ImageEditor : ComponentBase, IAsyncDisposable
{
    private ElementReference _root;
    private ElementReference _canvas;
    private IJSObjectReference? _module;
    private DotNetObjectReference<ImageEditor>? _self;
    /// <summary>
    /// Starts true, so Busy makes Done return early until OnImageReady runs.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    private bool _ready;
    private string _tool = "draw";
    private string _color = "#ff3b30";
    private int _width = 15;

    /// <summary>
    /// True while the image loads or a commit is pending.
    /// </summary>
    private bool Busy => _loading || _saving;

    private readonly (string, string)[] _tools =
    [
        ("draw", "pencil"),
        ("arrow", "move-up-right"),
        ("text", "type"),
        ("select", "mouse-pointer-2"),
    ];

    [Inject] private IJSRuntime Js { get; set; } = default!;

    [Parameter, EditorRequired] public required string ImageUrl { get; set; }
    [Parameter] public string? AnnotationsJson { get; set; }
    [Parameter] public int Rotation { get; set; }

    [Parameter] public IReadOnlyList<string> Colors { get; set; } = ["#ff3b30", "#ffcc00", "#34c759", "#007aff", "#ffffff", "#000000"];
    [Parameter] public string DoneLabel { get; set; } = "Done";
    [Parameter] public string CancelLabel { get; set; } = "Cancel";
    [Parameter] public string UndoLabel { get; set; } = "Undo";
    [Parameter] public string WidthLabel { get; set; } = "Stroke width";

    [Parameter] public EventCallback<ImageEditResult> Saved { get; set; }
    [Parameter] public EventCallback Cancelled { get; set; }

    private async Task OnReady()
    {
        // Guards against a second import and init if OnReady runs again.
        if (_ready) return;
        _ready = true;

        _self ??= DotNetObjectReference.Create(this);
        _module = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/CorUI/Controls/ImageEditor.razor.js");
        await _module.InvokeVoidAsync("init", _canvas, _self, new
        {
            url = ImageUrl,
            annotations = AnnotationsJson,
            rotation = Rotation,
            color = _color,
            width = _width,
        });
    }

    [JSInvokable]
    public Task OnImageReady()
    {
        // Only the first call clears the flag and re-renders; any later call returns at once.
        if (!_loading) return Task.CompletedTask;
        _loading = false;
        // Wrapped in InvokeAsync because calls from JavaScript may arrive off the renderer's
        // synchronization context.
        return InvokeAsync(StateHasChanged);
    }

    private async Task SetToolAsync(string tool)
    {
        _tool = tool;
        // Before the module loads, only the field changes; init sends color and width but not the
        // tool.
        if (_module is not null)
            await _module.InvokeVoidAsync("setTool", _canvas, tool);
    }

    private async Task OnToolChanged(string? tool)
    {
        if (tool is not null)
            await SetToolAsync(tool);
    }

    private async Task SetColorAsync(string color)
    {
        _color = color;
        if (_module is not null)
            await _module.InvokeVoidAsync("setColor", _canvas, color);
    }

    private async Task OnWidthAsync(ChangeEventArgs e)
    {
        // A value that does not parse leaves _width as it was, and that value is still sent.
        if (int.TryParse(e.Value?.ToString(), out var w)) _width = w;
        if (_module is not null)
            await _module.InvokeVoidAsync("setWidth", _canvas, _width);
    }

    private async Task Undo()
    {
        if (_module is not null)
            await _module.InvokeVoidAsync("undo", _canvas);
    }

    private async Task Done()
    {
        if (_module is null || Busy) return;

        // Set and rendered before the await, so a second Done click returns early and Cancel does
        // nothing meanwhile.
        _saving = true;
        StateHasChanged();

        var result = await _module.InvokeAsync<ImageEditResult?>("commit", _canvas);

        if (result is null)
        {
            // Export failed; stay on the editor.
            _saving = false;
            StateHasChanged();
            return;
        }

        // On success _saving stays true, so Cancel stays a no-op after Saved.
        await Saved.InvokeAsync(result);
    }

    private Task Cancel() => _saving ? Task.CompletedTask : Cancelled.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            // JSDisconnectedException is ignored, since the JavaScript side is gone when the
            // circuit has disconnected.
            try
            {
                // The JavaScript side is torn down before its module reference is released.
                await _module.InvokeVoidAsync("dispose", _canvas);
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
        }

        _self?.Dispose();
    }
}
