using System.Threading.Tasks;
using CorUI.Controls;
using Microsoft.JSInterop;

namespace CorUI.Services;

/// <summary>
/// Renders the collected image edits through the image editor's JavaScript module.
/// </summary>
public sealed class ImageRenderer : IAsyncDisposable
{
    private readonly IJSRuntime _js;
    /// <summary>
    /// Imported on the first render and reused afterwards. Released only if it was ever loaded.
    /// </summary>
    private IJSObjectReference? _module;

    /// <summary>
    /// Creates the renderer. Leaves the JavaScript module unloaded; it is imported on first
    /// render.
    /// </summary>
    public ImageRenderer(IJSRuntime js)
    {
        _js = js;
    }

    /// <summary>
    /// Renders <paramref name="originalUrl"/> with the effects described by
    /// <paramref name="annotationsJson"/> and the extra rotation applied.
    /// </summary>
    public async Task<ImageEditResult> RotateAsync(string originalUrl, string? annotationsJson, int extraDegrees)
    {
        var module = await Module();
        // annotationsJson may be null and is passed to the module as it is.
        return await module.InvokeAsync<ImageEditResult>("renderFlattened", originalUrl, annotationsJson, extraDegrees);
    }

    private async Task<IJSObjectReference> Module()
    {
        _module ??= await _js.InvokeAsync<IJSObjectReference>("import", "./_content/CorUI/Controls/ImageEditor.razor.js");
        return _module;
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Nothing to release when no render ever ran.
        if (_module is null) return;
        try
        {
            // Disposal can run after the circuit has dropped; that exception is expected then.
            await _module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // Circuit already gone; nothing left to unload.
        }
    }
}
