namespace Jalsavo.SeltaVex.Helpers;

using System.Runtime.InteropServices;

/// <summary>
/// Class containing helper methods to retrieve information about the operating systems being used to access web services.
/// </summary>
public static class OperatingSystemHelper
{
    /// <summary>
    /// Gets the label of the operating system the application runs on.
    /// </summary>
    public static string GetOperatingSystemLabel()
    {
        // Windows is tested first and anything unrecognized returns "unknown", so callers must
        // handle that value.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "windows";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "linux";
        }

        // Only macOS reports as OSX here; FreeBSD and other platforms fall through to "unknown".
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos" : "unknown";
    }
}
