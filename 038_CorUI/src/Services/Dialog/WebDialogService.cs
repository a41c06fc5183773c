using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CorUI.Services.Dialog;

/// <summary>
/// <see cref="IDialogService"/> for browser hosts: bridges the static <see cref="CorDialog"/> API to
/// presenter components and completes dialog waits on user dismissal.
/// </summary>
/// <remarks>
/// Logging via DI: <see cref="_logger"/> defaults to <see cref="NullLogger{T}"/> when no logger is injected.
/// </remarks>
public sealed class WebDialogService : IDialogService {
    private readonly ILogger<WebDialogService> _logger;

    private readonly object _lock = new();
    private readonly Dictionary<string, DialogState> _activeDialogs = new();

    /// <summary>
    /// How long a dialog waits, unclaimed, for its presenting window before any window may take it (<see cref="TryClaim"/>).
    /// </summary>
    public static TimeSpan UnclaimedFallback { get; set; } = TimeSpan.FromSeconds(6);

    private sealed class DialogState(DialogConfiguration config, TaskCompletionSource completionSource) {
        public DialogConfiguration Config { get; } = config;
        public TaskCompletionSource CompletionSource { get; } = completionSource;
        /// <summary>True once some window has taken this dialog (exactly one window may).</summary>
        public bool Claimed { get; set; }
    }

    /// <summary>
    /// Creates the dialog service and registers it as the <see cref="CorDialog"/> backend.
    /// </summary>
    public WebDialogService(ILogger<WebDialogService>? logger = null) {
        _logger = logger ?? NullLogger<WebDialogService>.Instance;
        CorDialog.Initialize(this);
        _logger.LogDebug("WebDialogService instance {InstanceId} created and bound to CorDialog", GetHashCode());
    }

    /// <summary>Raised by <see cref="OpenDialog"/> so presenter components (<c>DialogPresenter</c>) can render the dialog.</summary>
    public event Func<DialogConfiguration, Task>? DialogRequested;
    /// <summary>Raised by <see cref="CloseDialog"/> so presenters can remove the dialog.</summary>
    public event Func<string, Task>? DialogCloseRequested;

    /// <summary>
    /// Starts a dialog: tracks it, raises <see cref="DialogRequested"/>, and returns when <see cref="NotifyDialogClosed"/> (or <see cref="CloseDialog"/>) completes it.
    /// </summary>
    public async Task OpenDialog(DialogConfiguration config) {
        // Continuations run asynchronously so that completing this source from a presenter or from
        // CloseDialog does not resume the OpenDialog caller inline, while the completer is still
        // mid-call.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_lock) {
            // Indexing by Id means a second OpenDialog with the same Id replaces the tracked
            // state; the earlier awaiter is then never completed by NotifyDialogClosed or
            // CloseDialog.
            _activeDialogs[config.Id] = new DialogState(config, tcs);
        }

        // The delegate is copied to a local so that subscribers leaving between the null check and
        // the invoke cannot cause a null call.
        var handler = DialogRequested;
        if (handler is null)
            _logger.LogWarning("OpenDialog {DialogId}: no DialogPresenter subscribed — the dialog will never be shown", config.Id);
        else {
            _logger.LogDebug("OpenDialog {DialogId} on instance {InstanceId}: {SubscriberCount} presenter(s) subscribed", config.Id, GetHashCode(), handler.GetInvocationList().Length);
            // Invoking a multicast Func awaits only the task returned by the last subscriber; the
            // tasks of earlier presenters are not observed.
            await handler.Invoke(config);

            // A dialog that is still unclaimed once its presenting window has had its presentation
            // latency (UnclaimedFallback, counted from just after the dispatch) is offered to ANY
            // mounted window — exactly one window claims it, and only while it stays unclaimed.
            // Without this, a dialog that no window claims would be silently lost.
            _ = OfferToAnyWindowIfUnclaimed(config.Id);
        }

        // This returns only when NotifyDialogClosed or CloseDialog completes the source; if
        // neither is called, the task stays pending.
        await tcs.Task;
    }

    /// <summary>Claim a dialog for the calling window's presenter. Returns false if it was already claimed (or is gone).</summary>
    public bool TryClaim(string dialogId) {
        lock (_lock) {
            // Exactly one claim succeeds: the check and the set happen under the same lock, so two
            // windows racing for one id cannot both win.
            if (!_activeDialogs.TryGetValue(dialogId, out var state) || state.Claimed)
                return false;
            state.Claimed = true;
            return true;
        }
    }

    /// <summary>The configurations of currently-open dialogs that no window has taken yet,
    /// in the order they were opened. A late-mounting window uses this to adopt dialogs that
    /// arrived before any window was mounted.</summary>
    public IReadOnlyList<DialogConfiguration> Unclaimed() {
        lock (_lock) {
            // The list is copied while the lock is held, so callers can enumerate it without
            // racing open or close calls. The "opened" order follows Dictionary enumeration, which
            // is insertion order only while nothing has been removed.
            return _activeDialogs.Values.Where(state => !state.Claimed).Select(state => state.Config).ToList();
        }
    }

    /// <summary>Requests presenters to close a dialog, then completes it and stops tracking it.</summary>
    public async Task CloseDialog(string dialogId) {
        DialogState? state;
        lock (_lock) {
            // An unknown or already closed id is a no-op, so closing twice is harmless.
            if (!_activeDialogs.TryGetValue(dialogId, out state)) return;
        }

        var handler = DialogCloseRequested;
        if (handler != null) {
            // The state stays tracked while presenters remove the dialog, so a concurrent
            // NotifyDialogClosed can still find and complete it. TrySetResult below makes a double
            // completion harmless, but NotifyClosed on the handle may then run twice.
            await handler.Invoke(dialogId);
        }

        state.Config.Handle.NotifyClosed();
        state.CompletionSource.TrySetResult();

        lock (_lock) {
            // Removal comes last, after completion; during the await above the dialog is still
            // visible to TryClaim and Unclaimed.
            _activeDialogs.Remove(dialogId);
        }
    }

    /// <summary>Called by a presenter after a dialog is dismissed by the user; completes the waiting <see cref="OpenDialog"/> task and notifies <c>Closed</c> listeners.</summary>
    public void NotifyDialogClosed(string dialogId) {
        DialogState? state;
        lock (_lock) {
            // Removing inside the lock makes this idempotent: only the first call for an id gets
            // the state and runs the notifications.
            if (!_activeDialogs.Remove(dialogId, out state)) return;
        }

        state.Config.Handle.NotifyClosed();
        state.CompletionSource.TrySetResult();
    }

    /// <summary>
    /// After <see cref="UnclaimedFallback"/> with <paramref name="dialogId"/> still unclaimed, re-request
    /// it as open to any window (see the call site in <see cref="OpenDialog"/>).
    /// Re-reading the state under the lock means a dialog closed or claimed in the meantime
    /// is skipped — closed by absence, claimed by the flag.
    /// </summary>
    private async Task OfferToAnyWindowIfUnclaimed(string dialogId) {
        // The deadline is fixed once, at the start, so a later change to UnclaimedFallback does
        // not affect a dialog already waiting.
        var deadline = DateTime.UtcNow + UnclaimedFallback;
        while (true) {
            DialogConfiguration config;
            lock (_lock) {
                // Each pass re-checks under the lock, so the polling stops as soon as the dialog
                // is closed or claimed, without waiting out the deadline.
                if (!_activeDialogs.TryGetValue(dialogId, out var state) || state.Claimed)
                    return; // Closed, or a presenter claimed it — either way nothing to do.
                config = state.Config;
            }

            if (DateTime.UtcNow >= deadline) {
                _logger.LogWarning("Dialog {DialogId} was not taken by the active window within {Seconds} s; offering it to any window",
                    dialogId, UnclaimedFallback.TotalSeconds);
                var handler = DialogRequested;
                if (handler != null)
                    await handler.Invoke(config with { PresentInAnyWindow = true });
                return;
            }

            // Polling every 100 ms means the fallback fires up to about 100 ms after the deadline;
            // with the default of 6 s it fires at roughly 6.0 to 6.1 s.
            await Task.Delay(TimeSpan.FromMilliseconds(100));
        }
    }
}
