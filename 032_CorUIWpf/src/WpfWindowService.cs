using System.Windows;
using CorUI.Services.Window;
using Microsoft.Extensions.DependencyInjection;

namespace CorUI.Wpf;

/// <summary>
/// Opens each <see cref="WindowConfiguration"/> as a <see cref="BlazorHostWindow"/> on the UI
/// thread and tracks the open windows by id. Registers itself as the <see cref="CorWindow"/> backend.
/// </summary>
public sealed class WpfWindowService : IWindowService, IWindowVisibilityController, IActiveWindowTracker
{
    private readonly IServiceProvider _services;
    private readonly BlazorWebViewOptions _options;
    private readonly Dictionary<string, (BlazorHostWindow Window, WindowConfiguration Config)> _windows = new();

    public WpfWindowService(IServiceProvider services, BlazorWebViewOptions options)
    {
        _services = services;
        _options = options;
        CorWindow.Initialize(this);
    }

    /// <summary>Null until a window first activates; until then every presenter takes new dialogs.</summary>
    public string ActiveWindowId { get; private set; } = null!;

    public Task OpenWindow(WindowConfiguration config, bool asMainWindow = false) => OnUiThread(() =>
    {
        // A window that shares services with its opener resolves those from the opener's scope.
        IServiceScope scope = config.ParentServices is not null && config.SharedServiceTypes is { Count: > 0 }
            ? SharedServiceScope.Create(config.ParentServices, config.SharedServiceTypes, _services.GetRequiredService<IServiceScopeFactory>())
            : _services.CreateScope();

        var window = new BlazorHostWindow(scope, _options, config.ContentPath ?? "/", config);
        _windows[config.Id] = (window, config);

        window.Activated += (_, _) => ActiveWindowId = config.Id;
        window.Closing += async (_, e) =>
        {
            var guard = config.CloseGuard;
            if (guard.Confirmed || guard.Confirm is null) return;
            e.Cancel = true;
            if (await guard.Confirm())
            {
                guard.Confirmed = true;
                window.Close();
            }
        };
        window.Closed += (_, _) =>
        {
            _windows.Remove(config.Id);
            window.Dispose();
            config.Handle?.NotifyClosed();
        };

        if (asMainWindow) Application.Current.MainWindow = window;
        if (config.IsFullScreen) window.WindowState = WindowState.Maximized;
        window.Show();
    });

    public Task CloseWindow(string windowId) => OnUiThread(() =>
    {
        if (_windows.TryGetValue(windowId, out var entry)) entry.Window.Close();
    });

    public Task CloseAllWindows() => OnUiThread(() =>
    {
        foreach (var entry in _windows.Values.ToList()) entry.Window.Close();
    });

    public Task SetWindowTitle(string windowId, string title) => OnUiThread(() =>
    {
        if (_windows.TryGetValue(windowId, out var entry)) entry.Window.Title = title;
    });

    public Task HideWindow(string windowId) => OnUiThread(() =>
    {
        if (_windows.TryGetValue(windowId, out var entry)) entry.Window.Hide();
    });

    public Task ShowWindow(string windowId) => OnUiThread(() =>
    {
        if (_windows.TryGetValue(windowId, out var entry)) Bring(entry.Window);
    });

    public Task<bool> ShowWindowOfType(Type windowType) => OnUiThread(() =>
    {
        var match = _windows.Values.FirstOrDefault(entry => entry.Config.WindowType == windowType);
        if (match.Window is null) return false;
        Bring(match.Window);
        return true;
    });

    private static void Bring(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    // Windows are opened from background tasks too (the start window is); WPF needs them on the UI thread.
    private static Task OnUiThread(Action action) => Application.Current.Dispatcher.InvokeAsync(action).Task;

    private static Task<T> OnUiThread<T>(Func<T> func) => Application.Current.Dispatcher.InvokeAsync(func).Task;
}
