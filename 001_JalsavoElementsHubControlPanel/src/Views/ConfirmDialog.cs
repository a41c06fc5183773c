using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

using FluentIcons.Avalonia;
using FluentIcons.Common;

using Jalsavo.ElementsHub.ControlPanel.Localization;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

/// <summary>
/// A small modal question dialog that keeps the panel's warning chrome.
/// </summary>
public static class ConfirmDialog
{
	/// <summary>
	/// Shows the dialog and reports whether the user chose Yes.
	/// </summary>
	/// <param name="owner">The owner window, or <see langword="null"/> for a standalone dialog.</param>
	/// <param name="text">The question.</param>
	/// <param name="confirmLabel">The affirmative button label.</param>
	/// <param name="cancelLabel">The negative button label.</param>
	/// <returns><see langword="true"/> when the user confirms.</returns>
	public static async Task<bool> AskAsync(Window? owner, string text, string confirmLabel, string cancelLabel)
	{
		// Stays false when the window is closed any way but Yes, including the title-bar close or
		// Escape via the cancel button.
		bool result = false;

		Window dialog = new()
		{
			Title = Loc.T("App.Title"),
			Width = 460,
			SizeToContent = SizeToContent.Height,
			CanResize = false,
			ShowInTaskbar = owner is null,
			WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
		};
		dialog.Bind(TemplatedControl.BackgroundProperty, dialog.GetResourceObservable("Brush.Window"));

		// Throws if the "Button.Primary" resource is missing, because the lookup result is cast
		// without a check.
		Button yes = new() { Content = confirmLabel, IsDefault = true, Theme = (ControlTheme)dialog.FindResource("Button.Primary")! };
		Button no = new() { Content = cancelLabel, IsCancel = true };

		yes.Click += (_, _) =>
		{
			result = true;
			dialog.Close();
		};
		no.Click += (_, _) => dialog.Close();

		FluentIcon icon = new() { Icon = Icon.ErrorCircle, FontSize = 26, VerticalAlignment = VerticalAlignment.Top };
		icon.Bind(TemplatedControl.ForegroundProperty, dialog.GetResourceObservable("Brush.Status.Busy"));

		dialog.Content = new StackPanel
		{
			Margin = new(24, 22),
			Spacing = 22,
			Children =
			{
				new DockPanel
				{
					Children =
					{
						icon,
						new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new(14, 2, 0, 0) },
					},
				},
				new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { no, yes } },
			},
		};

		// Without an owner the dialog is shown modelessly and awaited until it closes.
		if (owner is not null)
			await dialog.ShowDialog(owner);
		else
		{
			// Show returns immediately, so the Closed event is turned into a task to make the
			// ownerless path wait like ShowDialog.
			TaskCompletionSource closed = new();
			dialog.Closed += (_, _) => closed.TrySetResult();
			dialog.Show();
			await closed.Task;
		}

		return result;
	}
}
