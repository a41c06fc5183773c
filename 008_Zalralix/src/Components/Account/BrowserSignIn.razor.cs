using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Components.Account;

/// <summary>
/// Jalsavo account sign-in in the user's browser: a button that starts the sign-in and waits for it to
/// complete, with the option to cancel.
/// </summary>
public partial class BrowserSignIn : ComponentBase, IDisposable
{
	private bool _busy;
	private string? _error;
	private CancellationTokenSource? _cancellation;

	[Inject] private IUserAccountService Accounts { get; set; } = null!;
	[Inject] private IStringLocalizer<Global> L { get; set; } = null!;

	/// <summary>Raised when sign-in completed.</summary>
	[Parameter] public EventCallback OnSignedIn { get; set; }

	/// <summary>Inverted styling for the coloured sign-in dialog.</summary>
	[Parameter] public bool Inverted { get; set; }

	/// <summary>Shows the account registration link.</summary>
	[Parameter] public bool ShowRegistration { get; set; } = true;

	/// <summary>
	/// Replaces the button's localized "Sign in with Jalsavo account" caption.
	/// </summary>
	[Parameter] public string? PrimaryText { get; set; }

	/// <summary>
	/// Shows the button as a small link instead of the full primary action.
	/// </summary>
	[Parameter] public bool Subtle { get; set; }

	private async Task SignIn()
	{
		// A second click during a running sign-in is ignored, so only one token source exists at a
		// time.
		if (_busy)
		{
			return;
		}

		_busy = true;
		_error = null;
		// Cancel and Dispose signal this source; it is disposed and cleared in the finally block
		// once the attempt ends.
		_cancellation = new CancellationTokenSource();
		try
		{
			await Accounts.SignInAsync(_cancellation.Token);
			// Reset before raising the event, which may close the dialog.
			_busy = false;
			// Raised only after a successful sign-in; cancellation and failure skip it.
			await OnSignedIn.InvokeAsync();
		}
		catch (OperationCanceledException)
		{
			// Cancelled by the user or when the component is disposed.
		}
		catch (Exception ex)
		{
			RLog.Warning(ex, "Browser sign-in failed");
			// Shows a localized message in the component while the details go only to the log.
			_error = SignInMessages.For(ex, L);
		}
		finally
		{
			_busy = false;
			_cancellation?.Dispose();
			_cancellation = null;
		}
	}

	private void Cancel()
	{
		// Does nothing when no sign-in is running, since the source is null then.
		_cancellation?.Cancel();
	}

	public void Dispose()
	{
		// Cancels a sign-in still waiting when the component goes away, so the running attempt
		// ends via the cancellation path.
		_cancellation?.Cancel();
	}
}
