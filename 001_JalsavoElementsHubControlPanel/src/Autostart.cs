using Microsoft.Win32;

namespace Jalsavo.ElementsHub.ControlPanel;

/// <summary>
/// The Control Panel's entry under the user's Run key, so it starts minimised at sign-in.
/// Windows only; elsewhere it reads as off and changes nothing.
/// </summary>
public static class Autostart
{
    private const string _runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string _valueName = "Jalsavo Elements Hub Control Panel";

    public static bool IsEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows())
                return false;

            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_runKey);
            return key?.GetValue(_valueName) is string;
        }
    }

    public static void Enable()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe)
            return;

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(_runKey);
        key.SetValue(_valueName, $"\"{exe}\" --minimized");
    }

    public static void Disable()
    {
        if (!OperatingSystem.IsWindows())
            return;

        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_runKey, writable: true);
        key?.DeleteValue(_valueName, throwOnMissingValue: false);
    }
}
