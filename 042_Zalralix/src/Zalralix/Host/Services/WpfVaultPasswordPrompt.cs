/*
 * Lets any thread ask for a vault password by queuing a code-built modal dialog onto the WPF
 * application dispatcher. The returned task completes with the typed password, with null when the
 * dialog is closed without OK, or with the exception the dialog raised.
 */
using System.Windows.Controls;
using Jalsavo.SeltaVex.Services.Localization;

namespace Zalralix.Host.Services;

/// <summary>
/// Modal WPF password prompt for an encrypted vault, used at application
/// startup (before any view exists).
/// </summary>
public class WpfVaultPasswordPrompt : Zalralix.Services.IVaultPasswordPrompt
{
    public Task<string?> RequestPassword(string vaultName, bool isRetry)
    {
        // Continuations run asynchronously so code awaiting the task does not resume inline inside
        // the dispatcher callback.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The InvokeAsync operation is not awaited; the completion source is the only signal back
        // to the caller.
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                completion.TrySetResult(ShowPrompt(vaultName, isRetry));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });
        return completion.Task;
    }

    /// <summary>
    /// Uses the English key, formatted with the arguments, as the fallback text when no translation
    /// is found.
    /// </summary>
    private static string Localize(string key, params object[] args)
        => RText.GetOr(key, string.Format(key, args), args);

    private static string? ShowPrompt(string vaultName, bool isRetry)
    {
        // A retry changes the message so the user sees the previous password was refused.
        var message = isRetry
            ? Localize("Wrong password. Enter the password for \"{0}\".", vaultName)
            : Localize("The database \"{0}\" is password protected.", vaultName);

        var passwordBox = new PasswordBox { Margin = new System.Windows.Thickness(0, 12, 0, 16), Padding = new System.Windows.Thickness(6, 5, 6, 5) };

        // IsDefault makes Enter press this button; IsCancel on the next button makes Esc close the
        // dialog.
        var okButton = new Button { Content = RText.Get("Open database"), IsDefault = true, MinWidth = 110, Padding = new System.Windows.Thickness(12, 5, 12, 5) };
        var cancelButton = new Button { Content = RText.Get("Cancel"), IsCancel = true, MinWidth = 90, Padding = new System.Windows.Thickness(12, 5, 12, 5), Margin = new System.Windows.Thickness(0, 0, 8, 0) };

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(okButton);

        var panel = new StackPanel { Margin = new System.Windows.Thickness(18) };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = System.Windows.TextWrapping.Wrap });
        panel.Children.Add(passwordBox);
        panel.Children.Add(buttons);

        var window = new System.Windows.Window
        {
            Title = RText.Get("Password required"),
            Content = panel,
            Width = 400,
            SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = true
        };

        // Only this handler sets DialogResult to true, so Cancel, Esc and the close box all lead
        // to a null result.
        okButton.Click += (_, _) => { window.DialogResult = true; window.Close(); };
        // Focus is set on Loaded because the box cannot take focus before the window is shown.
        window.Loaded += (_, _) => passwordBox.Focus();

        // ShowDialog blocks this dispatcher callback until the window closes and returns a
        // nullable bool.
        return window.ShowDialog() == true ? passwordBox.Password : null;
    }
}
