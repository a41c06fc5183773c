using System.Threading.Tasks;
using System.Windows;
using CorUI.Services.Alert;

namespace CorUI.Wpf
{
    /// <summary>
    /// WPF implementation of <see cref="IAlertService"/>, backed by the custom
    /// <see cref="FluentAlertWindow"/>.
    /// <para>
    /// Every dialog method shows a <em>modal</em> <see cref="FluentAlertWindow"/> and completes
    /// only once it has closed. Dispatching through <see cref="Application.Current"/>'s
    /// dispatcher lets callers invoke the methods from any thread.
    /// </para>
    /// </summary>
    public sealed class WpfAlertService : IAlertService
    {
        public Task ShowError(string title, string message)
            => ShowMessage(title, message, AlertStyle.Error);

        public Task ShowMessage(string title, string message, AlertStyle style = AlertStyle.Info)
            => RunOnUiThread(() =>
            {
                var alert = new FluentAlertWindow(title, message, style, "OK");
                // Blocks the UI thread's caller until the dialog closes, so the returned task
                // completes only when it has closed.
                alert.ShowModal();
            });

        public Task<bool> ShowConfirm(string title, string message, AlertConfirmOptions? options = null)
        {
            AlertConfirmOptions opts = options ?? new AlertConfirmOptions();
            return RunOnUiThread(() =>
            {
                var alert = new FluentAlertWindow(
                    title, message, opts.Style, opts.ConfirmButton, opts.CancelButton);
                alert.ShowModal();
                return alert.Confirmed;
            });
        }

        public Task<string?> ShowInput(string title, string message, AlertInputOptions? options = null)
        {
            AlertInputOptions opts = options ?? new AlertInputOptions();
            InputMode mode = opts.IsSecure ? InputMode.Secure : InputMode.Plain;
            return RunOnUiThread(() =>
            {
                var alert = new FluentAlertWindow(
                    title, message, opts.Style, opts.ConfirmButton, opts.CancelButton,
                    mode, opts.DefaultValue, opts.Placeholder);
                alert.ShowModal();
                // Cancel returns null, whereas confirming with an empty field returns the entered
                // value, not null.
                return alert.Confirmed ? alert.InputValue : null;
            });
        }

        private static Task RunOnUiThread(System.Action action)
        {
            // Without a running WPF Application, the action runs inline on the calling thread, so
            // the window is shown from that thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                // No WPF application is running — invoke inline rather than throwing.
                action();
                return Task.CompletedTask;
            }

            // The task completes when the action finishes on the dispatcher, after the modal
            // dialog has closed. Any exception surfaces through the task.
            return dispatcher.InvokeAsync(action).Task;
        }

        private static Task<T> RunOnUiThread<T>(System.Func<T> func)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                // Exceptions from func escape synchronously here, instead of faulting the returned
                // task as the dispatcher path does.
                return Task.FromResult(func());
            }

            return dispatcher.InvokeAsync(func).Task;
        }
    }
}
