using System.Diagnostics;

namespace Jalsavo.SeltaVex.Identity;

/// <summary>Hands URLs to the operating system default browser.</summary>
/// <remarks>
/// The login form must be a real browser (own cookies, own password form, MFA prompts); an
/// embedded web view is explicitly out of scope for the sign-in flow.
/// </remarks>
public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    public void OpenUrl(string url)
    {
        // UseShellExecute is required so the URL goes to the default browser through the shell
        // instead of being run as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        });
    }
}
