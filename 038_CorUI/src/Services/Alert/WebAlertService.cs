/*
 * Shows message, confirm and input alerts as dialog components through the injected dialog service
 * and turns each one into an awaitable result. Each call builds a configuration with a fresh id
 * and handle in CreateConfig, and puts a callback in the parameters that settles a
 * TaskCompletionSource. It then opens the dialog without awaiting it and waits on the handle's
 * Closed. After the close it settles the source with a fallback value, which only counts if the
 * dialog's callback never fired.
 */
using CorUI.Services.Dialog;

namespace CorUI.Services.Alert;

/// <summary>Web <see cref="IAlertService"/> implementation: result dialogs (<c>CorDialog</c> components shown through <see cref="IDialogService"/>; no native window/JS interop). Uses its constructor-injected <see cref="IDialogService"/>. See <see cref="IAlertService"/>.</summary>
public sealed class WebAlertService(IDialogService dialogService) : IAlertService {
    public Task ShowError(string title, string message)
        => ShowMessage(title, message, AlertStyle.Critical);

    /// <inheritdoc />
    public async Task ShowMessage(string title, string message, AlertStyle style = AlertStyle.Informational) {
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside TrySetResult, and so inside the dialog's callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var config = CreateConfig<AlertMessageDialog>(title, new Dictionary<string, object?> {
            ["Title"] = title,
            ["Message"] = message,
            ["Style"] = style,
            ["OnDismissed"] = (Action)(() => completion.TrySetResult())
        }, out var handle);

        // Discarding the returned task lets this method wait on the handle's Closed instead.
        _ = dialogService.OpenDialog(config);

        await handle.Closed;
        completion.TrySetResult();
    }

    public async Task<bool> ShowConfirm(string title, string message, AlertConfirmOptions? options = null) {
        // With null options, the labels fall back to "OK" and "Cancel" and the style to
        // Informational.
        options ??= new AlertConfirmOptions();
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        var config = CreateConfig<AlertConfirmDialog>(title, new Dictionary<string, object?> {
            ["Title"] = title,
            ["Message"] = message,
            ["Style"] = options.Style,
            ["ConfirmText"] = options.ConfirmButton,
            ["CancelText"] = options.CancelButton,
            ["OnResult"] = (Action<bool>)(result => completion.TrySetResult(result))
        }, out var handle);

        _ = dialogService.OpenDialog(config);

        // A confirm that closes without an answer never reaches OnResult; settling it
        // as "declined" here means the awaiting caller never stalls.
        await handle.Closed;
        completion.TrySetResult(false);

        // Worked case: OK sets true through OnResult, the dialog closes, and TrySetResult(false)
        // returns false without changing anything, so true is returned.
        return await completion.Task;
    }

    public async Task<string?> ShowInput(string title, string message, AlertInputOptions? options = null) {
        // With null options, there is no default value, no placeholder and no secure entry.
        options ??= new AlertInputOptions();
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        var config = CreateConfig<AlertInputDialog>(title, new Dictionary<string, object?> {
            ["Title"] = title,
            ["Message"] = message,
            ["Style"] = options.Style,
            ["ConfirmText"] = options.ConfirmButton,
            ["CancelText"] = options.CancelButton,
            ["DefaultValue"] = options.DefaultValue,
            ["Placeholder"] = options.Placeholder,
            ["IsSecure"] = options.IsSecure,
            ["OnResult"] = (Action<string?>)(result => completion.TrySetResult(result))
        }, out var handle);

        _ = dialogService.OpenDialog(config);

        // Closing without an answer counts as cancel (same as confirm above, with the "declined" value):
        await handle.Closed;
        // An empty string entered and confirmed still differs from this null, because OnResult
        // settles first.
        completion.TrySetResult(null);

        return await completion.Task;
    }

    private DialogConfiguration CreateConfig<TDialog>(string title, Dictionary<string, object?> parameters, out DialogHandle handle) where TDialog : CorDialog {
        // The same "N"-format id, 32 hex digits without hyphens, keys both the configuration and
        // the handle, so close notifications reach the right waiter.
        var id = Guid.NewGuid().ToString("N");
        handle = new DialogHandle(id, dialogService);

        return new DialogConfiguration {
            Id = id,
            Title = title,
            Width = 420,
            Height = -1,
            MinHeight = 160,
            MaxHeight = 520,
            BackdropDismissable = false,
            DismissWithEscape = true,
            ComponentType = typeof(TDialog),
            Handle = handle,
            Parameters = parameters
        };
    }
}
