using CorUI.Services.ViewStorage;
using Microsoft.JSInterop;

namespace Zalralix.Services;

/// <summary>
/// The adjustable UI preferences, shared app-wide: expert mode (which exposes the diagnostic
/// controls) and the user interface zoom.
///
/// One app, many windows: each window is its own Blazor circuit, but these static fields are one
/// per process, and the subscriber list is static too - so adjusting either in one window moves the
/// page in every open window, Initialize having seeded whichever value is not set yet from the
/// saved preference. Expert mode is persisted via CorUI's view storage, the zoom through the
/// page's zalralixZoom script.
/// </summary>
public class UiPreferencesService : IUiPreferencesService, IDisposable
{
    /// <summary>The view storage record the expert mode choice lives under.</summary>
    private const string ExpertModeStorageKey = "UiExpertMode";

    /// <summary>The zoom range the slider covers.</summary>
    public const double MinZoom = 0.7;

    /// <summary>The zoom range the slider covers.</summary>
    public const double MaxZoom = 1.6;

    /// <summary>
    /// Static so every window shares them; null until the first Initialize seeds them.
    /// </summary>
    private static bool? _sharedExpertMode;
    private static double? _sharedZoom;
    private static event Action? SharedChanged;

    private readonly IJSRuntime jsRuntime;
    private readonly IViewStorage viewStorage;
    private bool _initialized;

    public UiPreferencesService(IJSRuntime jsRuntime, IViewStorage viewStorage)
    {
        this.jsRuntime = jsRuntime;
        this.viewStorage = viewStorage;
    }

    /// <inheritdoc />
    public bool ExpertMode => _sharedExpertMode ?? true;

    /// <inheritdoc />
    public double Zoom => _sharedZoom ?? 1.0;

    /// <inheritdoc />
    public event Action? Changed;

    /// <inheritdoc />
    public async Task Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // Subscribed once per instance; Dispose removes it, or the static event would keep closed
        // windows alive.
        SharedChanged += HandleSharedChanged;

        if (!_sharedExpertMode.HasValue)
        {
            try
            {
                bool stored = await viewStorage.GetBool(ExpertModeStorageKey);
                _sharedExpertMode = stored;
            }
            catch
            {
                // Any failure to read the stored choice falls back to expert mode on, matching the
                // default of ExpertMode.
                _sharedExpertMode = true;
            }
        }

        if (!_sharedZoom.HasValue)
        {
            try
            {
                double stored = await jsRuntime.InvokeAsync<double>("zalralixZoom.get");
                // Clamped so a stored value outside 0.7 to 1.6 still yields a usable zoom, e.g.
                // 2.0 becomes 1.6.
                _sharedZoom = Clamp(stored);
            }
            catch
            {
                _sharedZoom = 1.0;
            }
        }
    }

    /// <inheritdoc />
    public async Task SetExpertMode(bool expertMode)
    {
        if (_sharedExpertMode == expertMode)
        {
            return;
        }

        // The value is set before persisting, so it applies this session even if saving throws.
        _sharedExpertMode = expertMode;

        try
        {
            await viewStorage.SetBool(ExpertModeStorageKey, expertMode);
        }
        catch
        {
            // The preference still applies for this session even if it could not be persisted.
        }

        SharedChanged?.Invoke();
    }

    /// <inheritdoc />
    public async Task SetZoom(double zoom)
    {
        double clamped = Clamp(zoom);

        // Changes under 0.001 are treated as no change, so slider jitter does not fan out to every
        // window.
        if (_sharedZoom.HasValue && Math.Abs(_sharedZoom.Value - clamped) < 0.001)
        {
            return;
        }

        _sharedZoom = clamped;
        // Applied here and again through the shared event; applying the same zoom twice has the
        // same result as once.
        await ApplyZoom();
        SharedChanged?.Invoke();
    }

    public void Dispose()
    {
        SharedChanged -= HandleSharedChanged;
    }

    /// <summary>The zoom clamped to its range, so a stored value outside the range still applies.</summary>
    private static double Clamp(double zoom) => Math.Clamp(zoom, MinZoom, MaxZoom);

    private void HandleSharedChanged()
    {
        // Not awaited, so a closed window's failed call does not block the Changed notification.
        _ = ApplyZoom();
        Changed?.Invoke();
    }

    private async Task ApplyZoom()
    {
        try
        {
            await jsRuntime.InvokeVoidAsync("zalralixZoom.apply", Zoom);
        }
        catch (JSDisconnectedException)
        {
            // The window closed between the event and the call.
        }
    }
}
