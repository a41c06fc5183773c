using CorUI.Services.Window;

namespace CorUI;

/// <summary>
/// Lifecycle handle for a host window.
/// Holds the host window id and a Task that completes when the window is closed.
/// </summary>
public sealed class WindowHandle
{
    private readonly IWindowService _windowService;
    private readonly TaskCompletionSource _closedTcs;

    internal WindowHandle(string windowId, IWindowService windowService)
    {
        Id = windowId;
        _windowService = windowService;
        // Awaiters of Closed resume asynchronously, not inline on the thread calling NotifyClosed.
        _closedTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public string Id { get; }

    public Task Closed => _closedTcs.Task;

    public Task Close() => _windowService.CloseWindow(Id);

    public Task Hide()
    {
        // Services without visibility control make Hide and Show immediate no-ops.
        if (_windowService is IWindowVisibilityController controller)
        {
            return controller.HideWindow(Id);
        }

        return Task.CompletedTask;
    }

    public Task Show()
    {
        if (_windowService is IWindowVisibilityController controller)
        {
            return controller.ShowWindow(Id);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// TrySetResult makes repeated notifications harmless; Closed completes only once.
    /// </summary>
    public void NotifyClosed() => _closedTcs.TrySetResult();
}
