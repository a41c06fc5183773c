using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CorUI.Services.Alert;

/// <summary>
/// Blazor component for the OK/Cancel confirm dialog, using the <c>.cor-alert*</c> scene style.
/// Rendered by the <c>DialogPresenter</c>. The user's choice returns through <see cref="OnResult"/>
/// (not a Blazor <c>EventCallback</c>).
/// </summary>
public class AlertConfirmDialog : CorDialog {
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
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cor-alert-footer");

        builder.OpenElement(12, "button");
        // Cancel is placed first and Confirm second, so Confirm renders at the end of the footer.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(14, CancelText);
        builder.CloseElement();

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "primary");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
        // With autofocus on Confirm, pressing Enter right away affirms the dialog. Sequence
        // numbers must stay fixed literals so that Blazor's diffing matches elements between
        // renders.
        builder.AddAttribute(18, "autofocus");
        builder.AddContent(19, ConfirmText);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Scene icon style — picks the icon and its color.</summary>
    [Parameter]
    public AlertStyle Style { get; set; }

    /// <summary>Receives the user's choice — <c>true</c> affirmed, <c>false</c> dismissed.
    /// Called by the built-in buttons when set.</summary>
    [Parameter]
    public Action<bool>? OnResult { get; set; }

    /// <summary>
    /// Any style other than Warning or Critical, including the default value, maps to the info
    /// class.
    /// </summary>
    private string StyleClass => Style switch {
        AlertStyle.Warning => "cor-alert-warning",
        AlertStyle.Critical => "cor-alert-critical",
        _ => "cor-alert-info"
    };

    /// <summary>The question to answer.</summary>
    [Parameter] public string Message { get; set; } = string.Empty;

    /// <summary>Label of the affirmative button.</summary>
    [Parameter] public string ConfirmText { get; set; } = "OK";

    /// <summary>Label of the dismissive button.</summary>
    [Parameter] public string CancelText { get; set; } = "Cancel";

    private async Task OnConfirm() {
        // The result is reported before Close. The service then settles the waiting task with
        // false when the dialog closes, and TrySetResult keeps this earlier answer.
        OnResult?.Invoke(true);
        await Close();
    }

    private async Task OnCancel() {
        OnResult?.Invoke(false);
        await Close();
    }
}
