using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CorUI.Controls;

public sealed record CodeEditorEvent(string Name, string? PayloadJson)
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Deserializes this event's payload, or the default value when missing.</summary>
    public T? PayloadAs<T>() => PayloadJson is null
        ? default
        : JsonSerializer.Deserialize<T>(PayloadJson, JsonOptions);
}

public partial class CodeEditor : ComponentBase, IAsyncDisposable
{
    private ElementReference _host;
    private IJSObjectReference? _module;
    private IJSObjectReference? _handle;
    private DotNetObjectReference<CodeEditor>? _selfReference;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>Path of the editor script module, passed to the loader on creation.</summary>
    [Parameter, EditorRequired]
    public required string ModulePath { get; set; }

    /// <summary>Initial source text.</summary>
    [Parameter]
    public string InitialDoc { get; set; } = "";

    /// <summary>Editor options, forwarded to the module as-is.</summary>
    [Parameter]
    public Dictionary<string, object>? Options { get; set; }

    /// <summary>Wrapper class.</summary>
    [Parameter]
    public string Class { get; set; } = "";

    [Parameter]
    public bool AutoFocus { get; set; }

    /// <summary>True once the editor view has been mounted and is ready for commands.</summary>
    public bool IsReady => _handle is not null;

    /// <summary>Raised once the view is mounted and ready for commands.</summary>
    [Parameter]
    public EventCallback Ready { get; set; }

    /// <summary>Raised when the module reports a document change.</summary>
    [Parameter]
    public EventCallback<string> DocChanged { get; set; }

    /// <summary>Raised for every domain event emitted by the editor.</summary>
    [Parameter]
    public EventCallback<CodeEditorEvent> EditorEvent { get; set; }

    /// <summary>
    /// Resolves an editor request. The returned value is serialized as JSON and becomes
    /// the request result inside the editor module.
    /// </summary>
    [Parameter]
    public Func<CodeEditorEvent, Task<object?>>? Request { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        // Runs once after the first render so the host element reference is bound before the
        // module mounts into it.
        var module = await Js.InvokeAsync<IJSObjectReference>(
            "import", "./_content/CorUI/Controls/CodeEditor.razor.js");
        _module = module;
        // Passed to script so the module can call the JSInvokable methods; disposed last in
        // DisposeAsync.
        _selfReference = DotNetObjectReference.Create(this);
        _handle = await module.InvokeAsync<IJSObjectReference>(
            "create",
            _host,
            ModulePath,
            _selfReference,
            InitialDoc,
            Options,
            AutoFocus);
        // IsReady turns true before Ready fires, so handlers may issue commands immediately.
        await Ready.InvokeAsync();
    }

    /// <summary>Current editor source.</summary>
    public async Task<string?> GetDocAsync() =>
        _handle is null ? null : await _handle.InvokeAsync<string>("getDoc");

    /// <summary>Programmatically replaces the whole source document.</summary>
    public async Task SetDocAsync(string text)
    {
        if (_handle is not null)
            await _handle.InvokeVoidAsync("setDoc", text);
    }

    /// <summary>Asks the module to flush pending edits.</summary>
    public async Task FlushAsync()
    {
        if (_handle is not null)
            await _handle.InvokeVoidAsync("flush");
    }

    /// <summary>Moves keyboard focus to the editor view.</summary>
    public async Task FocusAsync()
    {
        if (_handle is not null)
            await _handle.InvokeVoidAsync("focus");
    }

    /// <summary>
    /// Sends a domain event to the editor module. The JSON payload is delivered as
    /// an opaque string.
    /// </summary>
    public async Task SendAsync(string name, object? payload = null)
    {
        if (_handle is not null)
            await _handle.InvokeVoidAsync("send", name, Payload(payload));
    }

    /// <summary>
    /// Sends a domain event and returns the module's reply,
    /// deserialized to <typeparamref name="TResult"/>.
    /// </summary>
    public async Task<TResult?> RequestAsync<TResult>(string name, object? payload = null)
    {
        // Returns default rather than waiting when the view is not mounted yet.
        if (_handle is null)
            return default;

        return await _handle.InvokeAsync<TResult>("send", name, Payload(payload));
    }

    /// <summary>
    /// Payloads travel as JSON text with web defaults, so property names arrive camel-cased; null
    /// stays null rather than "null".
    /// </summary>
    private static string? Payload(object? payload) =>
        payload is null ? null : JsonSerializer.Serialize(payload, CodeEditorEvent.JsonOptions);

    /// <summary>Invoked by the module after a document change.</summary>
    [JSInvokable]
    public Task OnDocChanged(string doc) => DocChanged.InvokeAsync(doc);

    /// <summary>
    /// Receives a domain event emitted by the editor module. The payload
    /// is delivered as a JSON string.
    /// </summary>
    [JSInvokable]
    public Task OnEditorEvent(string name, string? payloadJson) =>
        EditorEvent.InvokeAsync(new CodeEditorEvent(name, payloadJson));

    /// <summary>
    /// Answers a request originated by the editor module. Returns the
    /// JSON-serialized reply, or null when no handler is attached.
    /// </summary>
    [JSInvokable]
    public async Task<string?> OnEditorRequest(string name, string? payloadJson)
    {
        // With no handler the module receives null, indistinguishable from a handler that returned
        // null.
        if (Request is null)
            return null;

        var result = await Request(new CodeEditorEvent(name, payloadJson));
        return result is null
            ? null
            : JsonSerializer.Serialize(result, result.GetType(), CodeEditorEvent.JsonOptions);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Pending edits are flushed before destroy so a final change notification can still
            // reach DocChanged.
            if (_handle is not null)
            {
                await _handle.InvokeVoidAsync("flush");
                await _handle.InvokeVoidAsync("destroy");
                await _handle.DisposeAsync();
            }
            if (_module is not null)
                await _module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // The circuit is gone; pending calls cannot complete.
        }

        // Released outside the try so it is freed even when the circuit has disconnected.
        _selfReference?.Dispose();
    }
}
