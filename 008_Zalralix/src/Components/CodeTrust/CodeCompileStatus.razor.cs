using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Zalralix.Services.CodeTrust;

namespace Zalralix.Components.CodeTrust;

/// <summary>
/// A busy indicator naming the step project being compiled, shown while any
/// compile is in progress; renders nothing at rest, so callers place it
/// unconditionally. The caller decides where the indicator should live.
/// </summary>
public class CodeCompileStatus : ComponentBase, IDisposable
{
    /// <summary>
    /// Passed through on the indicator's wrapper, for the caller's
    /// spacing and style.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    [Inject] private CodeTrustService Trust { get; set; } = null!;
    [Inject] private IStringLocalizer<Zalralix.Global> L { get; set; } = null!;

    /// <inheritdoc />
    protected override void OnInitialized() => Trust.Changed += OnChanged;

    /// <inheritdoc />
    public void Dispose() => Trust.Changed -= OnChanged;

    /// <summary>
    /// Changed may be raised off the renderer's thread; InvokeAsync marshals the re-render.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing while idle, so the caller can place it always; it reappears on the next
        // Changed.
        if (!Trust.IsCompiling)
            return;

        builder.OpenElement(0, "span");
        // With Class null, the concatenation yields "code-compile-status " with a trailing space,
        // which is harmless.
        builder.AddAttribute(1, "class", "code-compile-status " + Class);
        builder.AddAttribute(2, "role", "status");
        builder.OpenComponent<Spinner>(3);
        builder.CloseComponent();
        builder.AddMarkupContent(4, " ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "code-compile-text");
        var project = Trust.CompilingProject;
        // Without a project name, only the generic message is shown.
        builder.AddContent(7, project is not null
            ? L["Compiling step project \"{0}\"...", project].Value
            : L["Compiling step projects..."].Value);
        builder.CloseElement();
        builder.CloseElement();
    }
}
