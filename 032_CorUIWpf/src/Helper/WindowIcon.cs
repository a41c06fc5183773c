using System.Runtime.InteropServices;

namespace CorUI.Wpf.Helper;

/// <summary>
/// Gives a window the icon of the running executable (title bar and taskbar).
/// </summary>
internal static class WindowIcon
{
    private const int WmSetIcon = 0x0080;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, out IntPtr large, out IntPtr small, uint count);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

    public static void ApplyExecutableIcon(IntPtr hwnd)
    {
        if (Environment.ProcessPath is not { } exe || ExtractIconEx(exe, 0, out var large, out var small, 1) == 0) return;
        SendMessage(hwnd, WmSetIcon, 1, large);
        SendMessage(hwnd, WmSetIcon, 0, small);
    }
}
