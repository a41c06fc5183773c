/*
 * Builds the minimize, maximize and close buttons as plain borders tagged with window-decoration
 * roles and runs the matching window action when one is clicked. On Windows, once attached to a
 * window, it hooks the window procedure and handles the non-client mouse messages for those
 * buttons itself, so a click fires only when press and release land on the same button. Elsewhere
 * the pointer-release handlers do the work. It also swaps the maximize glyph whenever the window
 * state changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

/// <summary>
/// The minimize / maximize / close buttons drawn in the custom Elements title bar.
/// </summary>
public sealed class CaptionButtons : StackPanel
{
	/// <summary>
	/// These are the Win32 non-client left-button down, up and double-click messages and the
	/// hit-test codes for the minimize, maximize and close areas.
	/// </summary>
	private const uint WmNcLButtonDown = 0x00A1;
	private const uint WmNcLButtonUp = 0x00A2;
	private const uint WmNcLButtonDblClk = 0x00A3;
	private const int HtMinButton = 8;
	private const int HtMaxButton = 9;
	private const int HtClose = 20;

	private static readonly IBrush _closeHover = new SolidColorBrush(Color.Parse("#C42B1C"));

	private readonly FluentIcon _maximizeIcon;

	private bool _nativeClicks;
	/// <summary>
	/// Hit-test code of the button under the last non-client press, or 0 when no press is pending.
	/// </summary>
	private int _pressed;

	/// <summary>
	/// Initializes a new instance of the <see cref="CaptionButtons"/> class.
	/// </summary>
	public CaptionButtons()
	{
		this.Orientation = Orientation.Horizontal;
		this.HorizontalAlignment = HorizontalAlignment.Right;
		this.VerticalAlignment = VerticalAlignment.Top;

		// Titlebar hit testing is based on these roles, not on the buttons'
		// routed events.  The pointer handlers below cover platforms and paths
		// where Avalonia's native WM_NCHITTEST hook arrives only on release.
		Border minimizeButton = this.Create(Icon.Subtract, WindowDecorationsElementRole.MinimizeButton, out _);
		minimizeButton.PointerReleased += (_, _) =>
		{
			// Once the native hook is installed it performs the action, so skipping it here keeps
			// the action from running twice.
			if (!this._nativeClicks)
				this.Minimize();
		};

		Border maximizeButton = this.Create(Icon.FullScreenMaximize, WindowDecorationsElementRole.MaximizeButton, out this._maximizeIcon);
		maximizeButton.PointerReleased += (_, _) =>
		{
			if (!this._nativeClicks)
				this.ToggleMaximize();
		};

		Border close = this.Create(Icon.Dismiss, WindowDecorationsElementRole.CloseButton, out FluentIcon closeIcon);
		close.PointerReleased += (_, _) =>
		{
			if (!this._nativeClicks)
				this.Window?.Close();
		};

		// The close button keeps a fixed red-and-white contrast on hover
		// instead of following the theme.
		close.PointerEntered += (_, _) =>
		{
			close.Background = _closeHover;
			closeIcon.Foreground = Brushes.White;
		};

		close.PointerExited += (_, _) =>
		{
			close.Background = Brushes.Transparent;
			// Clearing the fixed white before rebinding makes the glyph follow the theme brush
			// again.
			closeIcon.ClearValue(TemplatedControl.ForegroundProperty);
			closeIcon.Bind(
				TemplatedControl.ForegroundProperty,
				this.GetResourceObservable("Brush.TextPrimary"));
		};

		this.Children.Add(minimizeButton);
		this.Children.Add(maximizeButton);
		this.Children.Add(close);
	}

	private Window? Window => TopLevel.GetTopLevel(this) as Window;

	/// <inheritdoc />
	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);

		if (this.Window is Window window)
		{
			// The flag keeps a reattached control from adding the hook a second time.
			if (OperatingSystem.IsWindows() && !this._nativeClicks)
			{
				Win32Properties.AddWndProcHookCallback(window, this.OnWndProc);
				this._nativeClicks = true;
			}

			window.PropertyChanged += (_, change) =>
			{
				if (change.Property == Window.WindowStateProperty)
					this._maximizeIcon.Icon = window.WindowState == WindowState.Maximized ? Icon.FullScreenMinimize : Icon.FullScreenMaximize;
			};
		}
	}

	private nint OnWndProc(nint hWnd, uint message, nint wParam, nint lParam, ref bool handled)
	{
		// For these non-client messages wParam carries the hit-test code under the cursor.
		int hit = (int)wParam;
		if (hit is not (HtMinButton or HtMaxButton or HtClose))
		{
			// A release away from the buttons drops any pending press.
			if (message == WmNcLButtonUp)
				this._pressed = 0;

			return nint.Zero;
		}

		switch (message)
		{
			case WmNcLButtonDown:
				this._pressed = hit;
				handled = true;
				break;

			// Double-clicks are swallowed and cancel the press, so they trigger no action.
			case WmNcLButtonDblClk:
				this._pressed = 0;
				handled = true;
				break;

			case WmNcLButtonUp:
				int pressed = this._pressed;
				this._pressed = 0;
				handled = true;
				// For example, a press on close (20) and a release on maximize (9) leave 20
				// against 9, so nothing happens.
				if (pressed == hit)
					Dispatcher.UIThread.Post(() => this.Click(hit));

				break;
		}

		return nint.Zero;
	}

	private void Click(int hit)
	{
		switch (hit)
		{
			case HtMinButton:
				this.Minimize();
				break;

			case HtMaxButton:
				this.ToggleMaximize();
				break;

			case HtClose:
				this.Window?.Close();
				break;
		}
	}

	private void Minimize() => this.Window?.SetValue(Window.WindowStateProperty, WindowState.Minimized);

	private void ToggleMaximize()
	{
		if (this.Window is Window window)
			window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
	}

	private Border Create(Icon icon, WindowDecorationsElementRole role, out FluentIcon glyph)
	{
		glyph = new() { Icon = icon, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		glyph.Bind(TemplatedControl.ForegroundProperty, this.GetResourceObservable("Brush.TextPrimary"));

		Border button = new()
		{
			Width = 46,
			Height = 36,
			Background = Brushes.Transparent,
			Child = glyph,
		};

		// The role is what lets title-bar hit testing treat the border as a caption button.
		WindowDecorationProperties.SetElementRole(button, role);

		if (role != WindowDecorationsElementRole.CloseButton)
		{
			// Binding to the resource lets the hover colour follow theme changes, and clearing the
			// binding on exit stops it from overriding the transparent background.
			button.PointerEntered += (_, _) => button.Bind(Border.BackgroundProperty, this.GetResourceObservable("Brush.NavHover"));
			button.PointerExited += (_, _) =>
			{
				button.ClearValue(Border.BackgroundProperty);
				button.Background = Brushes.Transparent;
			};
		}

		return button;
	}
}
