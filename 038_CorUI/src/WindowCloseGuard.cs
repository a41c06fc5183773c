/*
 * Pairs an optional asynchronous yes/no callback with a settable Confirmed flag; neither is set by
 * this class.
 */
namespace CorUI;

public sealed class WindowCloseGuard
{
    public Func<Task<bool>>? Confirm { get; set; }
    public bool Confirmed { get; set; }
}
