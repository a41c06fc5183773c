/*
 * Builds and shows a modal alert dialog in code. The dialog has an icon and title row, an optional
 * message, an optional text or password field, and one or two buttons. The constructor fixes light
 * or dark mode first, because every brush chosen during layout depends on it, then builds the
 * element tree and picks an owner window to centre on. A button click, or Enter or Escape on the
 * matching button, records Confirmed and copies the field's value into InputValue before closing,
 * so a caller reads both after ShowModal returns. The Mica backdrop waits until the native window
 * handle exists, with a plain background as the fallback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using CorUI.Services.Alert;
using CorUI.Wpf.Helper;

namespace CorUI.Wpf;

/// <summary>
/// Fluent 2 styled alert window with a ContentDialog-like layout.
/// </summary>
internal sealed class FluentAlertWindow : Window
{
    /// <summary>
    /// Chosen once in the constructor; it decides whether BuildInput makes a password box or a text
    /// box, and which control Close reads back.
    /// </summary>
    private readonly InputMode _inputMode;
    /// <summary>
    /// Set before BuildLayout runs so that every fallback colour and the ThemeMode agree; it never
    /// changes afterwards.
    /// </summary>
    private readonly bool      _darkMode;

    /// <summary>
    /// BuildInput creates at most one of these two controls, and both stay null when the input mode
    /// is None.
    /// </summary>
    private TextBox?        _textBox;
    private PasswordBox?    _passwordBox;

    /// <summary>
    /// Confirmed stays false and InputValue stays null if the window is closed from its title bar,
    /// because only the button handlers set them.
    /// </summary>
    public bool   Confirmed  { get; private set; }
    public string? InputValue { get; private set; }

    public FluentAlertWindow(
        string      title,
        string      message,
        AlertStyle  style,
        string      primaryText,
        string?     secondaryText = null,
        InputMode   inputMode   = InputMode.None,
        string?     inputDefault    = null,
        string?     inputPlaceholder = null)
    {
        // A stored preference of "dark" or "light" wins, and any other value follows the system
        // setting.
        _darkMode  = ThemePreference.Load() switch
        {
            "dark"  => true,
            "light" => false,
            _       => WindowBackdrop.IsSystemUsingDarkMode()
        };
        _inputMode = inputMode;
        // A null title or message becomes empty, so Title and the text blocks never receive null;
        // an empty message then skips the body block entirely.
        title   ??= string.Empty;
        message ??= string.Empty;

        Title                   = title;
        Width                   = 440;
        // Width is fixed and height follows content, so a long wrapped message or an added input
        // field grows the dialog downward rather than sideways.
        SizeToContent           = SizeToContent.Height;
        ResizeMode              = ResizeMode.NoResize;
        WindowStyle             = WindowStyle.SingleBorderWindow;
        ShowInTaskbar           = false;
        SnapsToDevicePixels     = true;
        ThemeMode               = _darkMode ? ThemeMode.Dark : ThemeMode.Light;

        // Layout runs before AttachOwner and before a native handle exists, so the backdrop is
        // left to OnSourceInitialized.
        BuildLayout(title, message, style, primaryText, secondaryText, inputDefault, inputPlaceholder);
        AttachOwner();
    }

    /// <summary>
    /// This is the way the window must be shown, because Close assigns DialogResult and WPF accepts
    /// that only for windows opened with ShowDialog.
    /// </summary>
    public void ShowModal() => ShowDialog();

    // -----------------------------------------------------------------------
    // Fluent2 layout built with plain WPF elements (no Fluent library dependency)
    // -----------------------------------------------------------------------

    private void BuildLayout(
        string      title,
        string      message,
        AlertStyle  style,
        string?     primaryText,
        string?     secondaryText,
        string?     inputDefault,
        string?     inputPlaceholder)
    {
        // Uses two auto-height rows: row 0 holds the title, message and input, and row 1 holds the
        // right-aligned buttons.
        var grid = new Grid { Margin = new Thickness(24, 22, 24, 18) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // --- Content panel ---
        var content = new StackPanel();
        Grid.SetRow(content, 0);

        // Icon + title row
        var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        // SegoeFluentIcons glyph (codepoints from Segoe Fluent Icons font)
        titleRow.Children.Add(new TextBlock
        {
            Text              = GetGlyph(style),
            FontFamily        = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize          = 20,
            Foreground        = GetAccentBrush(style),
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(0, 0, 10, 0)
        });

        // Wrapping lets a long title break across lines beside the icon instead of widening the
        // fixed-width window.
        titleRow.Children.Add(new TextBlock
        {
            Text                = title,
            FontSize            = 20,
            FontWeight          = FontWeights.SemiBold,
            TextWrapping        = TextWrapping.Wrap,
            VerticalAlignment   = VerticalAlignment.Center,
            Foreground          = ThemeBrush("TextFillColorPrimaryBrush",
                                      _darkMode ? System.Windows.Media.Colors.White
                                                : System.Windows.Media.Color.FromArgb(228, 0, 0, 0))
        });
        content.Children.Add(titleRow);

        // Body message
        if (!string.IsNullOrEmpty(message))
        {
            content.Children.Add(new TextBlock
            {
                Text         = message,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 12, 0, 0),
                FontSize     = 14,
                Foreground   = ThemeBrush("TextFillColorSecondaryBrush",
                                   _darkMode ? System.Windows.Media.Color.FromArgb(197, 255, 255, 255)
                                             : System.Windows.Media.Color.FromArgb(158, 0, 0, 0))
            });
        }

        // Input box
        if (_inputMode != InputMode.None)
        {
            // The field is added last in the content stack, so it sits below the message with its
            // own top margin.
            content.Children.Add(BuildInput(inputDefault, inputPlaceholder));
        }

        grid.Children.Add(content);

        // --- Buttons ---
        var buttons = new StackPanel
        {
            Orientation        = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin             = new Thickness(0, 24, 0, 0)
        };
        Grid.SetRow(buttons, 1);

        // Secondary button (Cancel)
        if (!string.IsNullOrEmpty(secondaryText))
        {
            // This button is built only when secondary text is given. IsCancel lets Escape
            // activate it, so without it Escape has no button to trigger.
            var secBtn = new Button
            {
                Content           = secondaryText,
                MinWidth          = 96,
                Height            = 32,
                IsCancel          = true,
                Margin            = new Thickness(0, 0, 8, 0)
            };
            // Routes to the private Close overload, which stores the outcome before the window
            // closes.
            secBtn.Click += (_, _) => Close(confirmed: false);
            buttons.Children.Add(secBtn);
        }

        // Primary button (Confirm)
        var primBtn = new Button
        {
            Content           = primaryText,
            MinWidth          = 96,
            Height            = 32,
            IsDefault         = true
        };
        // The accent style comes from whatever theme resources this window can reach; if none is
        // found, the button keeps the default button style.
        if (TryFindResource("AccentButtonStyle") is Style accentStyle)
        {
            primBtn.Style = accentStyle;
        }
        // IsDefault lets Enter take this same path as a click, confirming the dialog.
        primBtn.Click += (_, _) => Close(confirmed: true);
        buttons.Children.Add(primBtn);

        grid.Children.Add(buttons);
        Content = grid;

        // Focus the input box when dialog loads
        Loaded += (_, _) =>
        {
            // Runs after layout so that focus can actually be taken. SelectAll lets typing replace
            // a prefilled default, and only one of the two controls is non-null, so at most one
            // takes focus.
            _textBox?.Focus();
            _textBox?.SelectAll();
            _passwordBox?.Focus();
        };
    }

    /// <summary>
    /// Puts the field and an optional placeholder in one grid cell so the placeholder overlays the
    /// text box. Secure mode gets a password box with no placeholder; every other non-None mode
    /// gets a text box.
    /// </summary>
    private FrameworkElement BuildInput(string? inputDefault, string? placeholder)
    {
        var container = new Grid { Margin = new Thickness(0, 16, 0, 0) };

        if (_inputMode == InputMode.Secure)
        {
            _passwordBox = new PasswordBox
            {
                Height  = 32
            };
            _passwordBox.Padding = new Thickness(10, 0, 10, 0);

            // A null or empty default leaves the password box empty.
            if (!string.IsNullOrEmpty(inputDefault))
                _passwordBox.Password = inputDefault;

            container.Children.Add(_passwordBox);
        }
        else
        {
            _textBox = new TextBox
            {
                Height  = 32
            };
            _textBox.Padding = new Thickness(10, 5, 10, 0);
            _textBox.Text    = inputDefault ?? string.Empty;
            _textBox.VerticalContentAlignment = VerticalAlignment.Center;

            container.Children.Add(_textBox);

            if (!string.IsNullOrEmpty(placeholder))
            {
                // IsHitTestVisible set to false lets clicks pass through the overlay to the text
                // box underneath.
                var watermark = new TextBlock
                {
                    Text                = placeholder,
                    Margin              = new Thickness(12, 0, 12, 0),
                    VerticalAlignment   = VerticalAlignment.Center,
                    IsHitTestVisible    = false,
                    Foreground          = ThemeBrush("TextFillColorTertiaryBrush",
                                              _darkMode ? System.Windows.Media.Color.FromArgb(135, 255, 255, 255)
                                                        : System.Windows.Media.Color.FromArgb(114, 0, 0, 0)),
                    Visibility          = string.IsNullOrEmpty(_textBox.Text)
                                            ? Visibility.Visible : Visibility.Collapsed
                };
                // Re-evaluated on every edit. For example, with a default of "abc" the placeholder
                // starts collapsed and reappears only once the text is cleared.
                _textBox.TextChanged += (_, _) =>
                    watermark.Visibility = string.IsNullOrEmpty(_textBox.Text)
                        ? Visibility.Visible : Visibility.Collapsed;
                container.Children.Add(watermark);
            }
        }

        return container;
    }

    /// <summary>
    /// This private overload sets Confirmed and InputValue first, so they are ready when ShowDialog
    /// returns. Text mode yields the text box value, Secure yields the password, and any other mode
    /// yields null. Assigning DialogResult makes it ShowDialog's return value, and the call then
    /// goes to the base parameterless Close.
    /// </summary>
    private void Close(bool confirmed)
    {
        Confirmed = confirmed;
        InputValue = _inputMode switch
        {
            InputMode.Text   => _textBox?.Text,
            InputMode.Secure => _passwordBox?.Password,
            _                => null
        };
        DialogResult = confirmed;
        Close();
    }

    // -----------------------------------------------------------------------
    // Owner / backdrop
    // -----------------------------------------------------------------------

    private void AttachOwner()
    {
        // Takes the first application window that is both active and visible. With no Application,
        // or no such window, the dialog centres on the screen instead.
        var owner = System.Windows.Application.Current?.Windows
            .Cast<Window>()
            .FirstOrDefault(w => w is not null && w.IsActive && w.IsVisible);

        // This window is not shown yet while the constructor runs, so the check against this only
        // keeps it from becoming its own owner.
        if (owner is not null && owner != this)
        {
            Owner                   = owner;
            WindowStartupLocation   = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists only from this point, which is why the backdrop cannot be
        // applied in the constructor.
        bool backdropApplied = WindowBackdrop.TryApply(
            new WindowInteropHelper(this).Handle,
            WindowsBackdrop.Mica,
            _darkMode);

        // When Mica cannot be applied, the background from WindowBackdrop's fallback for the
        // current mode is used instead.
        if (!backdropApplied)
            Background = WindowBackdrop.GetFallbackBackground(_darkMode);
    }

    // -----------------------------------------------------------------------
    // Style helpers
    // -----------------------------------------------------------------------

    private static string GetGlyph(AlertStyle style) => style switch
    {
        AlertStyle.Warning      => "\uE7BA", // Warning
        AlertStyle.Error        => "\uEA39", // ErrorBadge
        AlertStyle.Confirmation => "\uE9CE", // Question
        _                       => "\uE946"  // Information
    };

    /// <summary>
    /// Error and Warning get fixed colours chosen by _darkMode. Every other style, Confirmation
    /// included, uses the theme's accent text brush with a fixed fallback colour.
    /// </summary>
    private System.Windows.Media.Brush GetAccentBrush(AlertStyle style)
    {
        if (style == AlertStyle.Error)
            return new System.Windows.Media.SolidColorBrush(_darkMode
                ? System.Windows.Media.Color.FromRgb(255, 153, 164)
                : System.Windows.Media.Color.FromRgb(196, 43, 28));

        if (style == AlertStyle.Warning)
            return new System.Windows.Media.SolidColorBrush(_darkMode
                ? System.Windows.Media.Color.FromRgb(252, 225, 0)
                : System.Windows.Media.Color.FromRgb(157, 93, 0));

        // Default / Confirmation: accent
        return ThemeBrush("AccentTextFillColorPrimaryBrush",
            _darkMode ? System.Windows.Media.Color.FromRgb(153, 235, 255)
                      : System.Windows.Media.Color.FromRgb(0, 95, 184));
    }

    /// <summary>
    /// Prefers a brush from the theme resources this window can reach, so colours follow the active
    /// WPF theme. A missing key, or a resource that is not a brush, yields a new solid brush of the
    /// fallback colour.
    /// </summary>
    private System.Windows.Media.Brush ThemeBrush(string key, System.Windows.Media.Color fallback)
    {
        if (TryFindResource(key) is System.Windows.Media.Brush brush)
            return brush;

        return new System.Windows.Media.SolidColorBrush(fallback);
    }
}
