using System.Threading.Tasks;
using CorUI.Services.Dialog;

namespace CorUI
{
    /// <summary>
    /// Handle for controlling a displayed dialog.
    /// <see cref="Closed"/> resolves when the dialog is closed.
    /// </summary>
    public sealed class DialogHandle
    {
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Completed at most once. NotifyClosed uses TrySetResult, so repeat calls are ignored and
        /// Closed never faults or cancels.
        /// </summary>
        private readonly TaskCompletionSource _closedTcs;

        internal DialogHandle(string dialogId, IDialogService dialogService)
        {
            Id = dialogId;
            _dialogService = dialogService;
            // RunContinuationsAsynchronously stops code awaiting Closed from running inline inside
            // whichever caller invokes NotifyClosed.
            _closedTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Unique identifier for this dialog instance.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Task that completes when the dialog is closed.
        /// Resolves without a result value.
        /// </summary>
        public Task Closed => _closedTcs.Task;

        /// <summary>
        /// Closes the dialog programmatically.
        /// </summary>
        public Task Close() => _dialogService.CloseDialog(Id);

        /// <summary>
        /// Marks the dialog as closed and resolves <see cref="Closed"/>.
        /// </summary>
        public void NotifyClosed() => _closedTcs.TrySetResult();
    }
}
