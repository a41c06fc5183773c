/*
 * Builds a right-aligned row of minimize, maximize and close buttons from WPF shapes and calls the
 * supplied callback with the command name when one is clicked. Mouse handlers, SetDarkMode and
 * SetMaximized only change shared fields, and then one Refresh pass restyles every button from
 * that state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CorUI.Wpf
{
	// Temporary pre-startup caption controls.
	internal sealed class StartupCaptionButtons
	{
		/// <summary>
		/// Every button is a fixed ButtonWidthCss by BandHeightCss box.
		/// </summary>
		private const int ButtonWidthCss = 46;
		private const int BandHeightCss = 47;
		/// <summary>
		/// Brushes are frozen once so the shared static instances cannot be modified; the hover and
		/// pressed greys differ only in alpha, 0x33 versus 0x4D.
		/// </summary>
		private static readonly Brush HoverBackground = Freeze(new SolidColorBrush(Color.FromArgb(0x33, 0x80, 0x80, 0x80)));
		private static readonly Brush PressedBackground = Freeze(new SolidColorBrush(Color.FromArgb(0x4D, 0x80, 0x80, 0x80)));
		private static readonly Brush CloseHoverBackground = Freeze(new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)));
		private static readonly Brush ClosePressedBackground = Freeze(new SolidColorBrush(Color.FromRgb(0xB3, 0x27, 0x1A)));

		private readonly Action<string> _runCommand;
		private readonly List<ButtonVisual> _visuals = new();
		/// <summary>
		/// Command names of the button under the pointer and of the one held down; null means none.
		/// </summary>
		private string _hoverCommand;
		private string _pressedCommand;
		private bool _darkMode;
		private bool _maximized;

		public StartupCaptionButtons(bool showMinimize, bool showMaximize, bool showClose, Action<string> runCommand)
		{
			_runCommand = runCommand;
			Root = new StackPanel {
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Top,
				UseLayoutRounding = true,
			};

			var commands = new List<string>();
			if (showMinimize) commands.Add("minimize");
			if (showMaximize) commands.Add("maximize");
			if (showClose) commands.Add("close");

			foreach (var command in commands)
			{
				// Maximize gets two glyphs, a rounded square at index 0 and two overlapping
				// squares at index 1, and Refresh toggles between them; any other command, here
				// only close, draws an X.
				var glyphs = command switch {
					"minimize" => new[] { CreateGlyph(Geometry.Parse("M 0,5 L 10,5")) },
					"maximize" => new[] {
						CreateGlyph(new RectangleGeometry(
							new Rect(0.5, 0.5, 9, 9), 1.5, 1.5)),
						CreateGlyph(new GeometryGroup {
							Children = {
								Geometry.Parse(
									"M 2.5,2.5 L 2.5,1.5 A 1,1 0 0 1 3.5,0.5 " +
									"L 8.5,0.5 A 1,1 0 0 1 9.5,1.5 L 9.5,6.5 " +
									"A 1,1 0 0 1 8.5,7.5 L 7.5,7.5"),
								new RectangleGeometry(new Rect(0.5, 2.5, 7, 7), 1, 1),
							},
						}),
					},
					_ => new[] { CreateGlyph(Geometry.Parse("M 0,0 L 10,10 M 10,0 L 0,10")) },
				};
				var iconLayer = new Grid();
				foreach (var glyph in glyphs)
					iconLayer.Children.Add(glyph);

				// A Transparent background rather than none keeps the whole box hit-testable, so
				// mouse events fire over empty space and not just on the glyph strokes.
				var button = new Border {
					Width = ButtonWidthCss,
					Height = BandHeightCss,
					Background = Brushes.Transparent,
					Child = iconLayer,
				};
				var visual = new ButtonVisual(command, button, glyphs);
				_visuals.Add(visual);
				Root.Children.Add(button);

				button.MouseEnter += (_, _) => SetHover(visual.Command);
				button.MouseLeave += (_, _) => SetHover(null);
				button.MouseLeftButtonDown += (_, e) => {
					_pressedCommand = visual.Command;
					// Capturing the mouse routes the matching button-up to this button, so the
					// press state is reset there.
					button.CaptureMouse();
					Refresh();
					e.Handled = true;
				};
				button.MouseLeftButtonUp += (_, e) => {
					// Activate after release, while the pointer is still over the same button.
					var activate = _pressedCommand == visual.Command && button.IsMouseOver;
					_pressedCommand = null;
					button.ReleaseMouseCapture();
					Refresh();
					e.Handled = true;
					if (activate)
						_runCommand(visual.Command);
				};
			}
			// Applies the initial styling, including which maximize glyph is visible, before any
			// event or setter runs.
			Refresh();
		}

		public StackPanel Root { get; }

		public void SetDarkMode(bool darkMode)
		{
			_darkMode = darkMode;
			Refresh();
		}

		// Caller supplies the actual WindowState; the maximize icon depends only on this.
		public void SetMaximized(bool maximized)
		{
			_maximized = maximized;
			Refresh();
		}

		private void SetHover(string command)
		{
			_hoverCommand = command;
			// Leaving the pressed button cancels the press.
			if (_pressedCommand != null && _pressedCommand != command)
				_pressedCommand = null;
			Refresh();
		}

		private void Refresh()
		{
			var ink = _darkMode ? Brushes.White : Brushes.Black;
			foreach (var visual in _visuals)
			{
				var hover = visual.Command == _hoverCommand;
				// A press is shown only while the pointer is still over the pressed button.
				var pressed = hover && visual.Command == _pressedCommand;
				var close = visual.Command == "close";
				visual.Root.Background = pressed
					? close ? ClosePressedBackground : PressedBackground
					: hover
						? close ? CloseHoverBackground : HoverBackground
						: Brushes.Transparent;
				// Close turns its glyph white on hover so it reads against the red background;
				// other glyphs follow the dark-mode ink.
				var iconBrush = close && hover ? Brushes.White : ink;
				foreach (var glyph in visual.Glyphs)
					glyph.Stroke = iconBrush;

				// Exactly one maximize glyph is visible: index 0 when not maximized, index 1 when
				// maximized.
				if (visual.Command == "maximize")
				{
					visual.Glyphs[0].Visibility = _maximized ? Visibility.Collapsed : Visibility.Visible;
					visual.Glyphs[1].Visibility = _maximized ? Visibility.Visible : Visibility.Collapsed;
				}
			}
		}

		/// <summary>
		/// Each glyph is a 1-unit stroke centred in a 10x10 box; its Stroke is left unset here and
		/// assigned in Refresh.
		/// </summary>
		private static Path CreateGlyph(Geometry geometry)
		{
			return new Path {
				Data = geometry,
				StrokeThickness = 1,
				Width = 10,
				Height = 10,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			};
		}

		private static Brush Freeze(Brush brush)
		{
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// Pairs a command name with its Border and glyphs so Refresh can restyle every button in
		/// one loop.
		/// </summary>
		private sealed record ButtonVisual(string Command, Border Root, Path[] Glyphs);
	}
}
