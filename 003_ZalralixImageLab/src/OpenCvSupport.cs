namespace Zalralix.ImageLab;

/// <summary>Probes whether the OpenCvSharp native binaries can be loaded on this platform.</summary>
public static class OpenCvSupport
{
    /// <summary>
    /// Lazy with default thread safety, so concurrent first reads still run Probe only once and
    /// share the result.
    /// </summary>
    private static readonly Lazy<bool> Available = new(Probe);

    // Cached, so the native probe runs only once.
    public static bool IsAvailable => Available.Value;

    /// <summary>
    /// Only load-failure exceptions map to false; any other exception from the native call
    /// propagates, and Lazy then rethrows it on every later read.
    /// </summary>
    private static bool Probe()
    {
        try
        {
            // GetVersionString exercises the native library; it fails with
            // DllNotFoundException / EntryPointNotFoundException when the
            // platform-native build is missing.
            return !string.IsNullOrEmpty(OpenCvSharp.Cv2.GetVersionString());
        }
        catch (Exception ex) when (ex is DllNotFoundException
                                      or EntryPointNotFoundException
                                      or BadImageFormatException
                                      or TypeInitializationException)
        {
            return false;
        }
    }
}
