/*
 * Shows the standard open-file, open-folder and save-file dialogs behind an async interface. Each
 * method checks cancellation and fills in default options, then hands a closure to ShowQueued,
 * which runs it on the WPF dispatcher. The closure builds the dialog, parents it to the active
 * window when there is one, and writes the chosen path into a captured local. The method returns
 * that local after the await. A dismissed dialog leaves the local at its empty default.
 */
using System.Threading.Tasks;
using CorUI.Services;
using Microsoft.Win32;

namespace CorUI.Wpf;

internal sealed class WpfFilePickerService : IFilePickerService
{
    /// <summary>
    /// Without a running Application, the dialog is shown synchronously on the calling thread.
    /// Otherwise it is queued at Normal priority, and the token can only stop it while it is still
    /// waiting, not once the dialog is open.
    /// </summary>
    private static Task ShowQueued(Action showDialog, CancellationToken cancellationToken)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            showDialog();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(showDialog, System.Windows.Threading.DispatcherPriority.Normal, cancellationToken).Task;
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync(
        FilePickerOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before anything is queued, so an already-cancelled token throws without touching
        // the UI.
        cancellationToken.ThrowIfCancellationRequested();
        var dialogOptions = options ?? new FilePickerOptions();
        // Stays empty when the user cancels, so callers get an empty list rather than null.
        IReadOnlyList<string> result = Array.Empty<string>();

        await ShowQueued(() =>
        {
            // A blank filter falls back to showing all files.
            var dialog = new OpenFileDialog
            {
                Title            = dialogOptions.Title,
                Multiselect      = dialogOptions.AllowMultiple,
                InitialDirectory = dialogOptions.InitialDirectory,
                Filter           = string.IsNullOrWhiteSpace(dialogOptions.Filter)
                                    ? "All files (*.*)|*.*"
                                    : dialogOptions.Filter
            };

            // The first active application window becomes the owner; if none is active, the dialog
            // opens unowned.
            var owner = System.Windows.Application.Current?.Windows
                .Cast<System.Windows.Window>()
                .FirstOrDefault(w => w is not null && w.IsActive);

            // ShowDialog returns a nullable bool, and only true, meaning the user confirmed,
            // copies the selection out.
            if ((owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true)
            {
                result = dialog.FileNames;
            }
        }, cancellationToken);

        return result;
    }

    /// <summary>
    /// Both features are always reported as available by this implementation.
    /// </summary>
    public bool CanSaveFile  => true;
    public bool CanPickFolder => true;

    public async Task<string?> PickFolderAsync(
        FolderPickerOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var dialogOptions = options ?? new FolderPickerOptions();
        // Null tells the caller that no folder was chosen.
        string? result = null;

        await ShowQueued(() =>
        {
            var dialog = new OpenFolderDialog
            {
                Title            = dialogOptions.Title,
                InitialDirectory = dialogOptions.InitialDirectory
            };

            var owner = System.Windows.Application.Current?.Windows
                .Cast<System.Windows.Window>()
                .FirstOrDefault(w => w is not null && w.IsActive);

            if ((owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true)
            {
                result = dialog.FolderName;
            }
        }, cancellationToken);

        return result;
    }

    public async Task<string?> SaveFileAsync(
        FileSaveOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var dialogOptions = options ?? new FileSaveOptions();
        string? result = null;

        await ShowQueued(() =>
        {
            // A null DefaultFileName becomes an empty name, and the filter falls back exactly as
            // in PickFilesAsync.
            var dialog = new SaveFileDialog
            {
                Title            = dialogOptions.Title,
                InitialDirectory = dialogOptions.InitialDirectory,
                FileName         = dialogOptions.DefaultFileName ?? "",
                Filter           = string.IsNullOrWhiteSpace(dialogOptions.Filter)
                                    ? "All files (*.*)|*.*"
                                    : dialogOptions.Filter
            };

            var owner = System.Windows.Application.Current?.Windows
                .Cast<System.Windows.Window>()
                .FirstOrDefault(w => w is not null && w.IsActive);

            if ((owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true)
            {
                result = dialog.FileName;
            }
        }, cancellationToken);

        return result;
    }
}
