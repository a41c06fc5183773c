/*
 * Builds the tray icon and a menu whose items call back into App. The items start with no text.
 * Update fills in the localized headers, the enabled states and the tooltip, so it must run after
 * construction and again on each status or language change. A failure to register the icon is only
 * logged.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.ControlPanel.Localization;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.ControlPanel.Tray;

/// <summary>
/// The notification-area icon: a left click toggles the flyout, the menu starts and stops the
/// hub, opens the console and quits. Where the desktop has no tray host the icon is simply not
/// shown.
/// </summary>
public sealed class HubTray : IDisposable
{
    private readonly App _app;
    private readonly TrayIcon _icon;
    private readonly NativeMenuItem _open = new();
    private readonly NativeMenuItem _start = new();
    private readonly NativeMenuItem _stop = new();
    private readonly NativeMenuItem _console = new();
    private readonly NativeMenuItem _quit = new();

    public HubTray(App app)
    {
        _app = app;

        // Each handler discards its task, so failures inside App's async methods are not observed
        // here.
        _open.Click += (_, _) => app.ShowMainWindow();
        _start.Click += (_, _) => _ = app.StartHubAsync();
        _stop.Click += (_, _) => _ = app.StopHubAsync();
        _console.Click += (_, _) => ConsolePipe.OpenViewer();
        _quit.Click += (_, _) => _ = app.QuitAsync();

        _icon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Jalsavo.ElementsHub.ControlPanel/Assets/ElementsHub.ico"))),
            Menu = [_open, new NativeMenuItemSeparator(), _start, _stop, _console, new NativeMenuItemSeparator(), _quit],
        };
        _icon.Clicked += (_, _) => app.ToggleFlyout();

        try
        {
            // Throws where the desktop has no tray host. Catching it keeps the panel running
            // without an icon.
            TrayIcon.SetIcons(app, [_icon]);
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "No tray icon on this desktop.");
        }
    }

    public void Update(HubStatus status)
    {
        _open.Header = Loc.T("Tray.Open");
        _start.Header = Loc.T("Action.Start");
        _stop.Header = Loc.T("Action.Stop");
        _console.Header = Loc.T("Nav.Console");
        _quit.Header = Loc.T("Action.Quit");

        // Start is enabled in the Stopped, NotStarted and Error states.
        _start.IsEnabled = status.State is HubState.Stopped or HubState.NotStarted or HubState.Error;
        // This reads as CanStop && (State is Running or Error), because the pattern's "or" binds
        // inside "is".
        _stop.IsEnabled = status.CanStop && status.State is HubState.Running or HubState.Error;

        // NotStarted uses the Stopped text, so "State.Stopped" serves both states. Any other state
        // uses "State." plus its enum name.
        string state = Loc.T("State." + (status.State == HubState.NotStarted ? nameof(HubState.Stopped) : status.State.ToString()));
        _icon.ToolTipText = Loc.T("App.Name") + " – " + state;
    }

    /// <summary>
    /// Disposing the icon removes it from the notification area. The menu items need no separate
    /// disposal.
    /// </summary>
    public void Dispose() => _icon.Dispose();
}
