using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CorUI.Services;

/// <summary>
/// Options for showing a native file-selection dialog.
/// </summary>
public sealed record FilePickerOptions
{
    /// <summary>The dialog title, where the host provides one.</summary>
    public string Title { get; init; } = "Select Files";

    /// <summary>The directory the dialog should initially show, where the host supports it.</summary>
    public string? InitialDirectory { get; init; }

    /// <summary>Whether the user may select more than one file.</summary>
    public bool AllowMultiple { get; init; }

    /// <summary>Optional filter string for the dialog.</summary>
    public string? Filter { get; init; }
}

/// <summary>
/// Options for showing a native save dialog.
/// </summary>
public sealed record FileSaveOptions
{
    /// <summary>The dialog title, where the host provides one.</summary>
    public string Title { get; init; } = "Save File";

    /// <summary>The directory the dialog should initially show, where the host supports it.</summary>
    public string? InitialDirectory { get; init; }

    /// <summary>The file name the dialog should suggest.</summary>
    public string? DefaultFileName { get; init; }

    /// <summary>Optional filter string for the dialog.</summary>
    public string? Filter { get; init; }
}

/// <summary>
/// Options for showing a native folder-selection dialog.
/// </summary>
public sealed record FolderPickerOptions
{
    /// <summary>The dialog title, where the host provides one.</summary>
    public string Title { get; init; } = "Select Folder";

    /// <summary>The directory the dialog should initially show, where the host supports it.</summary>
    public string? InitialDirectory { get; init; }
}

/// <summary>
/// Service for picking and saving files through a native platform dialog.
/// </summary>
public interface IFilePickerService
{
    /// <summary>
    /// Shows a native load dialog and returns absolute paths to the selected files.
    /// Empty when the user cancels the dialog.
    /// </summary>
    Task<IReadOnlyList<string>> PickFilesAsync(FilePickerOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Shows a native save dialog and returns the absolute path the file should be
    /// written to, or <c>null</c> when the user cancels the dialog.
    /// </summary>
    Task<string?> SaveFileAsync(FileSaveOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether <see cref="SaveFileAsync"/> is functional for this host. <c>false</c> by default.
    /// </summary>
    bool CanSaveFile => false;

    /// <summary>
    /// Whether <see cref="PickFolderAsync"/> is functional for this host. <c>false</c> by default.
    /// </summary>
    bool CanPickFolder => false;

    /// <summary>
    /// Shows a native folder dialog and returns the chosen absolute path, or <c>null</c>
    /// when the user cancels. The default returns <c>null</c>; guard with
    /// <see cref="CanPickFolder"/>.
    /// </summary>
    Task<string?> PickFolderAsync(FolderPickerOptions? options = null, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}

/// <summary>
/// Default no-op implementation: the load completes with an empty selection and the save
/// with the dialog cancelled, so callers can use the service unconditionally without
/// platform checks.
/// </summary>
internal sealed class NullFilePickerService : IFilePickerService
{
    /// <inheritdoc/>
    public Task<IReadOnlyList<string>> PickFilesAsync(FilePickerOptions? options = null, CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled still throws, as a real dialog would.
        cancellationToken.ThrowIfCancellationRequested();
        // An empty list is the same result as a user cancelling, so callers need no separate
        // branch for a missing dialog.
        return Task.FromResult<IReadOnlyList<string>>([]);
    }

    /// <inheritdoc/>
    public Task<string?> SaveFileAsync(FileSaveOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Honours a token that is already cancelled before answering.
        cancellationToken.ThrowIfCancellationRequested();
        // Null reads as a cancelled dialog. CanSaveFile, CanPickFolder and PickFolderAsync keep
        // their interface defaults: false, false and null.
        return Task.FromResult<string?>(null);
    }
}
