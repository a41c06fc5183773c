using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Services.Alert;

/// <summary>
/// Blazor component for the OK/Cancel input dialog, using the <c>.cor-alert*</c> scene style.
/// Rendered by the <c>DialogPresenter</c>. The entered value (or <c>null</c> on cancel)
/// returns through <see cref="OnResult"/> (not a Blazor <c>EventCallback</c>).
/// </summary>
public class AlertInputDialog : CorDialog {
    private ElementReference _inputRef;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cor-alert " + StyleClass);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cor-alert-body");
        if (!string.IsNullOrEmpty(Title)) {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "cor-alert-title");
            builder.AddContent(6, Title);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Message)) {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "cor-alert-message");
            builder.AddContent(9, Message);
            builder.CloseElement();
        }

        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "class", "cor-alert-input");
        builder.AddAttribute(12, "type", InputType);
        builder.AddAttribute(13, "placeholder", Placeholder ?? string.Empty);
        builder.AddAttribute(14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // Value and oninput form a manual two-way binding. SetUpdatesAttributeName lets Blazor
        // treat "value" as changed by the browser, so re-renders do not reset what the user is
        // typing.
        builder.AddAttribute(15, "value", BindConverter.FormatValue(Value));
        builder.AddAttribute(16, "oninput", EventCallback.Factory.CreateBinder(this, value => Value = value, Value));
        builder.SetUpdatesAttributeName("value");
        // The reference is only valid after the first render, which is why focusing waits for
        // OnAfterRenderAsync.
        builder.AddElementReferenceCapture(17, reference => _inputRef = reference);
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "cor-alert-footer");

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(22, CancelText);
        builder.CloseElement();

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "primary");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
        builder.AddContent(26, ConfirmText);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Scene icon style — picks the icon and its color.</summary>
    [Parameter]
    public AlertStyle Style { get; set; }

    private string InputType => IsSecure ? "password" : "text";

    /// <inheritdoc />
    protected override void OnInitialized() {
        // The value is seeded once, at initialization; a later change to DefaultValue does not
        // reset text the user has already typed.
        Value = DefaultValue ?? string.Empty;
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender) {
        // Focus the input so the user can type straightaway.
        if (firstRender) {
            try {
                // A focus failure is swallowed so that it cannot fault the render cycle; the
                // dialog still works without initial focus.
                await _inputRef.FocusAsync();
            } catch {
                // The element may not be focusable yet — not critical
            }
        }
    }

    private string StyleClass => Style switch {
        AlertStyle.Warning => "cor-alert-warning",
        AlertStyle.Critical => "cor-alert-critical",
        _ => "cor-alert-info"
    };

    /// <summary>The prompt to answer.</summary>
    [Parameter] public string Message { get; set; } = string.Empty;

    /// <summary>Label of the affirmative button (returns the entered value).</summary>
    [Parameter] public string ConfirmText { get; set; } = "OK";

    /// <summary>Label of the dismissive button (returns <c>null</c>).</summary>
    [Parameter] public string CancelText { get; set; } = "Cancel";

    /// <summary>Initial value in the input field.</summary>
    [Parameter] public string? DefaultValue { get; set; }

    /// <summary>Placeholder hint shown when the input is empty.</summary>
    [Parameter] public string? Placeholder { get; set; }

    /// <summary>When <c>true</c>, the input is secure (hidden) — e.g. for passwords.</summary>
    [Parameter] public bool IsSecure { get; set; }

    /// <summary>Receives the entered value (<c>Value</c>) on confirm, <c>null</c> on cancel.
    /// Called by the built-in buttons and Enter/Escape when set.</summary>
    [Parameter]
    public Action<string?>? OnResult { get; set; }

    private string Value { get; set; } = string.Empty;

    private async Task OnConfirm() {
        // This returns the current text, which may be an empty string. An empty string is a valid
        // answer and is distinct from the null that cancel returns.
        OnResult?.Invoke(Value);
        await Close();
    }

    private async Task OnCancel() {
        OnResult?.Invoke(null);
        await Close();
    }

    // Enter validates, Escape cancels.
    private async Task HandleKeyDown(KeyboardEventArgs e) {
        // Key names are compared exactly, with case sensitivity. Escape reports null here, before
        // any escape handling done by the presenter through DismissWithEscape.
        if (e.Key == "Enter") {
            await OnConfirm();
        } else if (e.Key == "Escape") {
            await OnCancel();
        }
    }
}
