using System.Runtime.InteropServices;

namespace Jalsavo.ElementsHub.ControlPanel.Services;

/// <summary>
/// The system's reduced-motion setting. Only Windows reports one ("Animation effects");
/// elsewhere animations stay on.
/// </summary>
public static class SystemMotion
{
    private const uint SpiGetClientAreaAnimation = 0x1042;

    public static bool AnimationsEnabled =>
        !OperatingSystem.IsWindows() || !SystemParametersInfo(SpiGetClientAreaAnimation, 0, out bool enabled, 0) || enabled;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);
}
