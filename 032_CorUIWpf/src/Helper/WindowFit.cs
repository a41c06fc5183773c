using System.Windows;

namespace CorUI.Wpf.Helper;

/// <summary>
/// Keeps a window inside the work area (the screen without the taskbar).
/// </summary>
internal static class WindowFit
{
    public static void ClampSizeToWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        if (window.Width > area.Width) window.Width = area.Width;
        if (window.Height > area.Height) window.Height = area.Height;
    }

    public static void FitToWorkArea(Window window)
    {
        if (window.WindowState != WindowState.Normal) return;
        ClampSizeToWorkArea(window);
        var area = SystemParameters.WorkArea;
        window.Left = Math.Clamp(window.Left, area.Left, Math.Max(area.Left, area.Right - window.ActualWidth));
        window.Top = Math.Clamp(window.Top, area.Top, Math.Max(area.Top, area.Bottom - window.ActualHeight));
    }
}
