using System;
using System.Threading.Tasks;
using CorUI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Zalralix.Components.Database;

/// <summary>
/// Asks for a new password with confirmation - entering a password the caller cannot repeat
/// would be unrecoverable, so the two fields are compared before the dialog can be accepted.
/// The result is the password, or null when the dialog was cancelled.
/// </summary>
public partial class VaultPasswordDialog : CorDialog, IDisposable
{
    [Inject] IStringLocalizer<Global> L { get; set; } = null!;

    /// <summary>
    /// Optional handoff for the factory: completed with the password when accepted, null
    /// when the dialog was cancelled or closed via X. Without it the dialog can still be
    /// shown inline.
    /// </summary>
    [Parameter] public TaskCompletionSource<string?>? Completion { get; set; }

    public override string Title { get; set; } = "";
    public override int Width { get; set; } = 440;
    public override int Height { get; set; } = 360;

    string _password = "";
    string _confirmation = "";

    /// <summary>
    /// Needs at least four characters and both entries identical. Two empty fields fail the length
    /// check.
    /// </summary>
    bool CanConfirm => _password.Length >= 4 && _password == _confirmation;

    protected override void OnInitialized() => Title = L["Set password"];

    async Task OnKeyDown(KeyboardEventArgs args)
    {
        // Enter on the repeat field only accepts when the same rule as the button's disabled state
        // allows it.
        if (args.Key == "Enter" && CanConfirm)
            await Confirm();
    }

    async Task Confirm()
    {
        Completion?.TrySetResult(_password);
        await Close();
    }

    async Task Cancel()
    {
        Completion?.TrySetResult(null);
        await Close();
    }

    /// <summary>
    /// Closing via X or disposing without a choice counts as cancel. An earlier Confirm result is
    /// kept, because TrySetResult only takes the first value.
    /// </summary>
    public void Dispose() => Completion?.TrySetResult(null);
}
