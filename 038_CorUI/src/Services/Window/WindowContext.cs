using CorUI.Services.Dialog;
using System.Threading.Tasks;

namespace CorUI.Services.Window;

public interface IWindowContext
{
    /// <summary>Whether the current view has been provided a window context.</summary>
    bool IsAvailable { get; }
    WindowConfiguration Config { get; }

    void Bind(WindowConfiguration config);
    Task CloseAsync();
    Task SetTitle(string title);

    /// <summary>
    /// Installs (or clears, when <paramref name="confirm"/> is null) the predicate
    /// consulted before closing the window.
    /// </summary>
    public void SetCloseGuard(Func<Task<bool>>? confirm)
    {
        // Ignored silently before Bind. Once bound, the guard is stored on the config and is
        // shared by every holder of that config.
        if (IsAvailable) Config.CloseGuard.Confirm = confirm;
    }
}

public sealed class WindowContext : IWindowContext
{
    private readonly IWindowService _windowService;
    private readonly IDialogService _dialogService;

    private WindowConfiguration? _config;

    public WindowContext(IWindowService windowService, IDialogService dialogService)
    {
        _windowService = windowService;
        _dialogService = dialogService;
    }

    public bool IsAvailable => _config is not null;

    /// <summary>
    /// Throws until Bind has run; check IsAvailable first.
    /// </summary>
    public WindowConfiguration Config => _config ?? throw new InvalidOperationException("No window configuration has been bound to this context.");

    /// <inheritdoc/>
    public void Bind(WindowConfiguration config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // A later Bind replaces the earlier config without any check.
        _config = config;
    }

    /// <inheritdoc/>
    public Task SetTitle(string title)
    {
        // Dialog titles are left untouched.
        if (_config is null || _config.IsDialog) return Task.CompletedTask;
        return _windowService.SetWindowTitle(_config.Id, title);
    }

    /// <summary>
    /// Requests close: dialogs close directly; regular windows flag the config as
    /// confirmed before closing.
    /// </summary>
    public async Task CloseAsync()
    {
        if (_config is null) return;

        if (_config.IsDialog)
        {
            // Dialogs close by id through the dialog service; the close guard is not touched.
            await _dialogService.CloseDialog(_config.Id);
        }
        else
        {
            // Marks the close as confirmed before asking for it. The flag stays set even if
            // CloseWindow fails.
            _config.CloseGuard.Confirmed = true;
            await _windowService.CloseWindow(_config.Id);
        }
    }
}
