using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Zalralix.Services.ImageLab;

namespace Zalralix.Components;

/// <summary>
/// The code and formula editor of Zalralix: CorUI's <see cref="CodeEditor"/> with two-way
/// <see cref="Value"/>, completions from <see cref="CompletionProvider"/>, diagnostics and save.
/// </summary>
public class ZalralixCodeEditor : ComponentBase
{
    private CodeEditor? _editor;
    private string _doc = "";
    private IReadOnlyList<EditorDiagnostic>? _sentDiagnostics;

    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Language { get; set; } = "csharp";
    [Parameter] public bool SingleLine { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public Func<string, int, CancellationToken, Task<(int, List<ScriptCompletionItem>)>>? CompletionProvider { get; set; }
    [Parameter] public IReadOnlyList<EditorDiagnostic>? Diagnostics { get; set; }
    [Parameter] public EventCallback OnSave { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        // A value set from outside (another file, a reset) replaces the document; the editor's own
        // edits come back equal and are left alone.
        if (Value != _doc)
        {
            _doc = Value ?? "";
            if (_editor is { IsReady: true })
                await _editor.SetDocAsync(_doc);
        }

        if (!ReferenceEquals(Diagnostics, _sentDiagnostics) && _editor is { IsReady: true })
            await SendDiagnostics();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CodeEditor>(0);
        builder.AddComponentParameter(1, nameof(CodeEditor.ModulePath), "./_content/Zalralix/js/code-editor.js");
        builder.AddComponentParameter(2, nameof(CodeEditor.InitialDoc), _doc);
        builder.AddComponentParameter(3, nameof(CodeEditor.Options), new Dictionary<string, object>
        {
            ["language"] = Language,
            ["singleLine"] = SingleLine,
            ["placeholder"] = Placeholder ?? "",
        });
        builder.AddComponentParameter(4, nameof(CodeEditor.Class), SingleLine ? "single-line" : "");
        builder.AddComponentParameter(5, nameof(CodeEditor.DocChanged), EventCallback.Factory.Create<string>(this, OnDocChanged));
        builder.AddComponentParameter(6, nameof(CodeEditor.EditorEvent), EventCallback.Factory.Create<CodeEditorEvent>(this, OnEditorEvent));
        builder.AddComponentParameter(7, nameof(CodeEditor.Request), new Func<CodeEditorEvent, Task<object?>>(OnRequest));
        builder.AddComponentParameter(8, nameof(CodeEditor.Ready), EventCallback.Factory.Create(this, SendDiagnostics));
        builder.AddComponentReferenceCapture(9, editor => _editor = (CodeEditor)editor);
        builder.CloseComponent();
    }

    /// <summary>Lets pending edits reach <see cref="ValueChanged"/> before the value is read.</summary>
    public async Task Flush()
    {
        if (_editor != null)
            await _editor.FlushAsync();
    }

    /// <summary>Scrolls to a line and column (1-based) and puts the caret there.</summary>
    public async Task Reveal(int line, int column)
    {
        if (_editor != null)
            await _editor.SendAsync("reveal", new { line, column });
    }

    private Task OnDocChanged(string doc)
    {
        _doc = doc;
        return ValueChanged.InvokeAsync(doc);
    }

    private Task OnEditorEvent(CodeEditorEvent editorEvent) =>
        editorEvent.Name == "save" ? OnSave.InvokeAsync() : Task.CompletedTask;

    private async Task<object?> OnRequest(CodeEditorEvent request)
    {
        if (request.Name != "complete" || CompletionProvider == null)
            return null;

        var position = request.PayloadAs<int>();
        var (from, items) = await CompletionProvider(_doc, position, CancellationToken.None);
        return new { from, items };
    }

    private async Task SendDiagnostics()
    {
        _sentDiagnostics = Diagnostics;
        if (_editor != null)
            await _editor.SendAsync("diagnostics", Diagnostics ?? []);
    }
}
