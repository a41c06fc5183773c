namespace Jalsavo.SeltaVex.Identity;

/// <summary>
/// Launches a system browser.
/// </summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Opens an URL in the system browser.
    /// </summary>
    /// <param name="url">The URL to open.</param>
    void OpenUrl(string url);
}
