using System.Threading.Tasks;

namespace CorUI.Services.Window;

/// <summary>
/// Only OpenWindow and CloseWindow have to be implemented. CloseAllWindows and SetWindowTitle
/// default to completed no-ops.
/// </summary>
public interface IWindowService
{
    public Task OpenWindow(WindowConfiguration config, bool asMainWindow = false);
    public Task CloseWindow(string windowId);

    /// <summary>Closes every open window. The default is a no-op.</summary>
    public Task CloseAllWindows() => Task.CompletedTask;

    /// <summary>
    /// Updates a window's displayed title. The default is a no-op.
    /// </summary>
    public Task SetWindowTitle(string windowId, string title) => Task.CompletedTask;
}

/// <summary>
/// Service for controlling window visibility.
/// </summary>
public interface IWindowVisibilityController
{
    /// <summary>
    /// Hides a window.
    /// </summary>
    Task HideWindow(string windowId);

    /// <summary>
    /// Shows a previously hidden window.
    /// </summary>
    Task ShowWindow(string windowId);

    /// <summary>
    /// Shows (or focuses) a window of the specified type if it exists.
    /// Returns <c>false</c> when the service does not support type-based lookup.
    /// </summary>
    public Task<bool> ShowWindowOfType(Type windowType) => Task.FromResult(false);
}
