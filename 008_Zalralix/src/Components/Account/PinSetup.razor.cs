/*
 * Renders a two-field PIN form, checks that the PIN has at least 4 characters and matches its
 * repeat, then stores it for Subject through the account service and raises OnCompleted. The
 * render tree is built by hand. Both inputs write back into _pin and _confirmation through
 * ValueChanged callbacks, so Save reads whatever was typed last. Save runs from the Save button
 * and from submitting the repeat field. The last button depends on the parameters: with Optional
 * it is a skip button raising OnSkipped; without it, a cancel button appears only when the parent
 * bound OnCancelled.
 */
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components.Account;

/// <summary>
/// Optional PIN step. Used in the first start sequence right after an account is created and on the sign in
/// page. When it is optional, the step can be skipped.
/// </summary>
public class PinSetup : ComponentBase
{
    private string _pin = "";
    private string _confirmation = "";
    /// <summary>
    /// Null means no message is rendered; failed validation sets it and a successful save clears
    /// it.
    /// </summary>
    private string? _error;

    [Inject] private IUserAccountService Accounts { get; set; } = null!;
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;

    /// <summary>Identifier of the account the PIN belongs to.</summary>
    [Parameter, EditorRequired] public string Subject { get; set; } = "";

    /// <summary>Called after a PIN was saved.</summary>
    [Parameter] public EventCallback OnCompleted { get; set; }

    /// <summary>Dark look for the sign in page.</summary>
    [Parameter] public bool Inverted { get; set; }

    /// <summary>
    /// Optional adds the skip button (first start sequence). Without it the cancel button is shown instead
    /// when the parent handles <see cref="OnCancelled"/>.
    /// </summary>
    [Parameter] public bool Optional { get; set; }

    [Parameter] public EventCallback OnSkipped { get; set; }
    [Parameter] public EventCallback OnCancelled { get; set; }

    /// <summary>
    /// The Save button is disabled below 4 characters, but the repeat field's OnSubmit also calls
    /// this method, so the length check here guards both paths.
    /// </summary>
    private async Task Save()
    {
        // For example, "123" (length 3) shows the error and saves nothing, while "1234" goes on to
        // the match check.
        if (_pin.Length < 4)
        {
            _error = L["The PIN needs at least 4 digits."];
            return;
        }
        if (_pin != _confirmation)
        {
            _error = L["The two PINs do not match."];
            // Only the repeat is cleared, so the user keeps the first PIN and retypes just the
            // confirmation; the field empties because its Value is bound to _confirmation.
            _confirmation = "";
            return;
        }
        Accounts.SetPin(Subject, _pin);
        // The error is cleared before OnCompleted runs, so a parent that keeps this component on
        // screen shows no stale message.
        _error = null;
        await OnCompleted.InvokeAsync();
    }

    /// <summary>
    /// Skipping saves nothing and leaves _pin as typed.
    /// </summary>
    private Task Skip() => OnSkipped.InvokeAsync();

    /// <summary>
    /// The literal sequence numbers let Blazor's diff match elements across renders; each
    /// conditional block (30-32, 41-45, 46-50) has its own numbers, so they never collide.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When Inverted is false, the class is "pin-setup " with a trailing space.
        builder.AddAttribute(1, "class", "pin-setup " + (Inverted ? "inverted" : ""));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pin-setup-icon");
        builder.OpenComponent<LucideIcon>(4);
        builder.AddComponentParameter(5, "Name", "key-round");
        builder.AddComponentParameter(6, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "pin-setup-text");
        builder.OpenElement(9, "strong");
        builder.AddContent(10, Optional
            ? L["Protect your account with a PIN (optional)"].Value
            : L["Choose a PIN for this computer"].Value);
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddContent(12, L["With a PIN, only you can switch to your account on this computer. Without one, a click is enough for anyone here. 4 to 8 digits."].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "pin-setup-fields");
        builder.OpenComponent<PinInput>(15);
        builder.AddComponentParameter(16, "AutoFocus", true);
        builder.AddComponentParameter(17, "Inverted", Inverted);
        builder.AddComponentParameter(18, "Placeholder", L["PIN"].Value);
        builder.AddComponentParameter(19, "AriaLabel", L["PIN"].Value);
        builder.AddComponentParameter(20, "Value", _pin);
        // The callback is created with this component as receiver, so each change re-renders it
        // and updates the Save button's disabled state.
        builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _pin = value));
        builder.CloseComponent();
        builder.OpenComponent<PinInput>(22);
        builder.AddComponentParameter(23, "Inverted", Inverted);
        builder.AddComponentParameter(24, "Placeholder", L["Repeat PIN"].Value);
        builder.AddComponentParameter(25, "AriaLabel", L["Repeat PIN"].Value);
        // Submitting the repeat field saves directly. ShowSubmitButton is false because the
        // actions row below supplies the Save button.
        builder.AddComponentParameter(26, "OnSubmit", EventCallback.Factory.Create(this, Save));
        builder.AddComponentParameter(27, "ShowSubmitButton", false);
        builder.AddComponentParameter(28, "Value", _confirmation);
        builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _confirmation = value));
        builder.CloseComponent();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "pin-setup-error");
            builder.AddContent(32, _error);
            builder.CloseElement();
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "pin-setup-actions");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "class", "primary small");
        // Blazor omits a boolean attribute when it is false, so the button is enabled from 4
        // characters on, the same bound Save checks.
        builder.AddAttribute(38, "disabled", _pin.Length < 4);
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(40, L["Save PIN"].Value);
        builder.CloseElement();
        // Optional takes precedence: when it is true, no cancel button appears even if OnCancelled
        // is bound.
        if (Optional)
        {
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "pin-setup-skip");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Skip));
            builder.AddContent(45, L["Continue without PIN"].Value);
            builder.CloseElement();
        }
        else if (OnCancelled.HasDelegate)
        {
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "pin-setup-skip");
            // The parent's callback is passed straight through as the click handler, with nothing
            // run here first.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelled));
            builder.AddContent(50, L["Cancel"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
