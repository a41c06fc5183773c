using Microsoft.JSInterop;
using Zalralix.Helpers;

namespace Zalralix.Services;

/// <summary>
/// The light/dark toggle, shared app-wide. The page's zalralixTheme script reads the stored
/// setting and applies it to the document.
///
/// One app, many windows: each window is a separate Blazor circuit. The setting is static - one
/// per process - and so is the subscriber list, so flipping the toggle moves every open window:
/// each live subscriber applies the mode in its own document.
/// </summary>
public class ThemeService : IThemeService, IDisposable
{
    /// <summary>
    /// Static so every circuit in the process shares one value; null until the first window has
    /// read the stored setting.
    /// </summary>
    private static ThemeMode? _sharedMode;
    private static event Action? SharedModeChanged;

    private readonly IJSRuntime jsRuntime;
    private bool _initialized;

    public ThemeService(IJSRuntime jsRuntime)
    {
        this.jsRuntime = jsRuntime;
    }

    /// <inheritdoc />
    public ThemeMode Mode => _sharedMode.GetValueOrDefault();

    /// <inheritdoc />
    public event Action? ModeChanged;

    /// <inheritdoc />
    public async Task Initialize()
    {
        // Guards against subscribing twice, which would apply each change twice in this window.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        SharedModeChanged += HandleSharedModeChanged;

        if (!_sharedMode.HasValue)
        {
            string? stored = await jsRuntime.InvokeAsync<string?>("zalralixTheme.get");
            // The ??= keeps a mode another window set while this one awaited the script.
            _sharedMode ??= Parse(stored);
        }
    }

    /// <inheritdoc />
    public async Task SetMode(ThemeMode mode)
    {
        if (_sharedMode == mode)
        {
            return;
        }

        _sharedMode = mode;
        // The window that changes the mode applies it here, then again through its own
        // subscription in HandleSharedModeChanged.
        await jsRuntime.InvokeVoidAsync("zalralixTheme.apply", Serialize(mode));
        SharedModeChanged?.Invoke();
    }

    public void Dispose()
    {
        SharedModeChanged -= HandleSharedModeChanged;
    }

    private void HandleSharedModeChanged()
    {
        // Fire and forget so one slow or closed window does not hold up the others.
        _ = ApplyToThisWindow();
        ModeChanged?.Invoke();
    }

    private async Task ApplyToThisWindow()
    {
        try
        {
            await jsRuntime.InvokeVoidAsync("zalralixTheme.apply", Serialize(Mode));
        }
        catch (JSDisconnectedException)
        {
            // The window closed between the event and the call.
        }
    }

    private static ThemeMode Parse(string? value) => value switch
    {
        "light" => ThemeMode.Light,
        "dark" => ThemeMode.Dark,
        _ => ThemeMode.System
    };

    private static string Serialize(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => "light",
        ThemeMode.Dark => "dark",
        _ => "system"
    };
}
