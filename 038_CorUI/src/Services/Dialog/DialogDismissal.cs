namespace CorUI.Services.Dialog;

/// <summary>
/// Generic dismissal contract: top-level shells that host overlays (such as <c>&lt;Dialog&gt;</c>)
/// <see cref="Attach"/> a pair of callbacks; interception handlers (for example a browser Back-button
/// handler) ask the shell to close the topmost overlay instead of navigating away.
/// </summary>
public sealed class DialogDismissal
{
    private Func<bool>? _anyOpen;
    private Func<Task<bool>>? _dismissTopmost;

    public bool AnyOpen
    {
        get
        {
            // A throwing callback reports no open dialog instead of breaking the caller.
            try { return _anyOpen?.Invoke() ?? false; }
            catch (Exception) { return false; }
        }
    }

    public async Task<bool> DismissTopmostAsync()
    {
        // Copied to a local so a concurrent Detach cannot null it between the check and the call.
        var fn = _dismissTopmost;
        if (fn is null) return false;
        try { return await fn(); }
        catch (Exception) { return false; }
    }

    public void Attach(Func<bool> anyOpen, Func<Task<bool>> dismissTopmost)
    {
        _anyOpen = anyOpen;
        _dismissTopmost = dismissTopmost;
    }

    public void Detach(Func<bool> anyOpen)
    {
        // Only the shell that attached with this exact delegate can detach, so a newer shell's
        // callbacks survive an older one's teardown.
        if (ReferenceEquals(_anyOpen, anyOpen))
        {
            _anyOpen = null;
            _dismissTopmost = null;
        }
    }
}
