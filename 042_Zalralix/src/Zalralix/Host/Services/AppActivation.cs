using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>
/// Brings the application window to the front on request.
/// </summary>
public static class AppActivation
{
    /// <summary><c>null</c> until a handler has been registered.</summary>
    public static Action Handler { get; set; }

    /// <summary>Runs the registered handler; a failure is logged.</summary>
    public static void Request()
    {
        try
        {
            // Without a registered handler, a request does nothing.
            Handler?.Invoke();
        }
        catch (Exception e)
        {
            RLog.Warning(e, "Bringing the window to the front failed");
        }
    }
}
