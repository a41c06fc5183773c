using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Jalsavo.ElementsHub.ControlPanel.Hub;

namespace Jalsavo.ElementsHub.ControlPanel.Views;

/// <summary>
/// The tray's summary panel — a notification-popup-style window that opens
/// above the taskbar's notification area instead of the system tray's native
/// context menu, so it is free to carry real chrome and controls. Binds to the
/// hub state and drives <see cref="App.StartHubAsync"/>/<see cref="App.StopHubAsync"/>;
/// nothing here duplicates hub lifecycle logic.
/// </summary>
public partial class TrayFlyout : Window
{
    private const int _margin = 12;      // logical DIP, scaled to physical pixels when placed

    private DateTime _hiddenAt = DateTime.MinValue;
    private DateTime _shownAt = DateTime.MinValue;

    public TrayFlyout()
    {
        InitializeComponent();

        // Resizing (Height → Auto) onto an already-positioned window would
        // otherwise just grow upward or downward from wherever Position kept
        // it — re-anchor against the taskbar edge whenever the size changes.
        SizeChanged += (_, _) => { if (IsVisible) PlaceAboveTray(); };

        // Click-outside dismissal, the convention users expect from tray
        // popups — but with a short grace period, since other apps can
        // transiently steal activation shortly after this window shows,
        // which must not dismiss it instantly.
        Deactivated += (_, _) =>
        {
            if (DateTime.UtcNow - _shownAt > TimeSpan.FromMilliseconds(600))
                HideFlyout();
        };
    }

    private static App App => (App)Application.Current!;

    /// <summary>
    /// Shows the flyout above the taskbar, or hides it if already visible.
    /// Immediately re-showing a window that was hidden a fraction of a second
    /// ago (i.e. the tray click that dismissed it a moment ago still arrives
    /// after Deactivated did) keeps it closed instead of reopening.
    /// </summary>
    public void Toggle()
    {
        // The 300 ms window catches the tray click that arrives just after Deactivated already hid
        // the flyout; without it that click would reopen what the user meant to close.
        if (IsVisible || DateTime.UtcNow - _hiddenAt < TimeSpan.FromMilliseconds(300))
        {
            HideFlyout();
            return;
        }

        // Stamped before Show so the 600 ms Deactivated grace period counts from the moment the
        // window appears.
        _shownAt = DateTime.UtcNow;
        Show();
        // Placement runs after Show because Bounds is only measured once the window is on screen;
        // before that the fallback sizes below are used.
        PlaceAboveTray();
        Activate();

        // Activation requests are not always honored right away — a
        // just-stolen activation can race the first Activate(). A single late
        // re-request after the transition has settled gets the window focused
        // so Deactivated above can actually dismiss it.
        DispatcherTimer.RunOnce(Activate, TimeSpan.FromMilliseconds(250));
    }

    private void HideFlyout()
    {
        if (IsVisible) { _hiddenAt = DateTime.UtcNow; Hide(); }
    }

    /// <summary>
    /// Anchors the window's bottom-right corner just above the taskbar work
    /// area's bottom-right corner (where the tray's notification area lives
    /// on Windows) with a small margin. Avalonia's WindowStartupLocation has
    /// no taskbar-aware option, so this is explicit positioning.
    /// </summary>
    private void PlaceAboveTray()
    {
        var screen = Screens.ScreenFromPoint(CursorPosition()) ?? Screens.Primary;
        if (screen is null) return;

        var work = screen.WorkingArea;
        var scale = screen.Scaling;
        var width = (int)((Bounds.Width > 0 ? Bounds.Width : Width) * scale);
        // Before layout Bounds is zero, so 220 DIP stands in for the unmeasured height;
        // SizeChanged re-places the window once the real height is known. At 150% scaling, 220 DIP
        // becomes 330 pixels.
        var height = (int)((Bounds.Height > 0 ? Bounds.Height : 220) * scale);
        // WorkingArea is in physical pixels, so size and margin are scaled too. At 1.25 scaling
        // the 12 DIP margin is 15 pixels.
        var margin = (int)(_margin * scale);
        Position = new PixelPoint(work.Right - width - margin, work.Bottom - height - margin);
    }

    [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);

    /// <summary>
    /// On other platforms, or if the call fails, this returns (0,0), and ScreenFromPoint either
    /// resolves that point or falls back to the primary screen.
    /// </summary>
    private static PixelPoint CursorPosition() =>
        OperatingSystem.IsWindows() && GetCursorPos(out var point)
            ? new PixelPoint(point.X, point.Y)
            : default;

    private async void OnStart(object? sender, RoutedEventArgs e) => await App.StartHubAsync();
    private async void OnStop(object? sender, RoutedEventArgs e)
    {
        // Hidden before awaiting the stop so the flyout doesn't stay open while the hub shuts
        // down.
        HideFlyout();
        await App.StopHubAsync();
    }

    private void OnConsole(object? sender, RoutedEventArgs e)
    {
        HideFlyout();
        ConsolePipe.OpenViewer();
    }

    private void OnApiDocs(object? sender, RoutedEventArgs e)
    {
        HideFlyout();
        App.OpenInBrowser("swagger/");
    }

    private void OnOpenControlPanel(object? sender, RoutedEventArgs e)
    {
        HideFlyout();
        App.ShowMainWindow();
    }
}
