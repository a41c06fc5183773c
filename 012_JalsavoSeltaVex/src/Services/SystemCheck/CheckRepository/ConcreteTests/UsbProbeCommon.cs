namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository.ConcreteTests;

/// <summary>
/// Values shared by the USB checks.
/// </summary>
internal static class UsbProbeCommon
{
    /// <summary>
    /// The platform name of the Windows-only USB checks.
    /// </summary>
    public const string WindowsPlatform = "windows";
}
