namespace Zalralix.Services;

/// <summary>
/// Decouples the splash dialog from the root App: the splash attaches its close action to this
/// service on first render, and the App closes it once it is ready.
/// </summary>
public sealed class SplashService
{
    /// <summary>
    /// Only the latest attached close action is kept.
    /// </summary>
    private Action? _close;

    /// <summary>Called by the splash itself, on its first render.</summary>
    public void Attach(Action close) => _close = close;

    /// <summary>Closes the splash if one is attached; safe to call more than once.</summary>
    public void Close() => Interlocked.Exchange(ref _close, null)?.Invoke();
}
