using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Zalralix.Components.Account;

/// <summary>
/// Code entry field: up to eight ASCII digits, masked, with an attached submit button. A rejected code
/// makes the field shake and empties it again.
/// </summary>
public partial class PinInput : ComponentBase
{
	private ElementReference _input;
	private bool _shake;
	private bool _focusPending;

	/// <summary>The code as typed - ASCII digits only.</summary>
	[Parameter] public string Value { get; set; } = "";

	/// <summary>
	/// Raised with the filtered digits, also when Reject empties the field.
	/// </summary>
	[Parameter] public EventCallback<string> ValueChanged { get; set; }

	/// <summary>Raised with Enter in the field or a click of the submit button while at least four digits are entered.</summary>
	[Parameter] public EventCallback OnSubmit { get; set; }

	/// <summary>Focuses the field once it has rendered.</summary>
	[Parameter] public bool AutoFocus { get; set; }

	/// <summary>
	/// Blocks submission by Enter as well as through the button.
	/// </summary>
	[Parameter] public bool Disabled { get; set; }

	/// <summary>Inverted styling for the coloured sign-in dialog.</summary>
	[Parameter] public bool Inverted { get; set; }

	/// <summary>Shows the submit button next to the input.</summary>
	[Parameter] public bool ShowSubmitButton { get; set; } = true;

	/// <summary>
	/// Placeholder and AriaLabel go to the input; AriaLabel also serves as the submit button's
	/// tooltip.
	/// </summary>
	[Parameter] public string? Placeholder { get; set; }
	[Parameter] public string? AriaLabel { get; set; }

	/// <summary>Wrong or invalid code: shakes the field, empties it and focuses it again.</summary>
	public async Task Reject()
	{
		// Clearing the flag first lets the shake class be removed in one render and added back in
		// a later one.
		_shake = false;
		Value = "";
		await ValueChanged.InvokeAsync("");
		// Renders without the shake class before the delay, so the class change is seen as new.
		StateHasChanged();
		// Restarts the shake animation should two attempts follow each other.
		await Task.Delay(20);
		_shake = true;
		// OnAfterRenderAsync focuses the emptied field after this render.
		_focusPending = true;
		StateHasChanged();
	}

	/// <summary>Focuses the masked input, for instance when the owning dialog opens.</summary>
	public async Task Focus()
	{
		try
		{
			await _input.FocusAsync();
		}
		catch (InvalidOperationException)
		{
			// Not rendered yet, or no JavaScript runtime.
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Focuses after the first render when AutoFocus is set, and after any render following
		// Reject.
		if ((firstRender && AutoFocus) || _focusPending)
		{
			// Cleared before the await so the focus request runs only once.
			_focusPending = false;
			await Focus();
		}
	}

	private async Task OnInput(ChangeEventArgs e)
	{
		_shake = false; // typing again ends the shake
		// Keeps only ASCII digits, at most eight, matching the input's maxlength; pasted text like
		// "12-34" becomes "1234".
		string digits = new string((e.Value?.ToString() ?? "").Where(char.IsAsciiDigit).Take(8).ToArray());
		Value = digits;
		await ValueChanged.InvokeAsync(digits);
	}

	private async Task OnKeyDown(KeyboardEventArgs e)
	{
		if (e.Key == "Enter")
		{
			await Submit();
		}
	}

	private async Task Submit()
	{
		// Requires at least four digits, the same limit that disables the submit button.
		if (!Disabled && Value.Length >= 4 && OnSubmit.HasDelegate)
		{
			await OnSubmit.InvokeAsync();
		}
	}
}
