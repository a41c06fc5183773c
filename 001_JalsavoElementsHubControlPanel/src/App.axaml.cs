/*
 * Wires up the tray-resident desktop app. At framework start it loads stored settings, builds the
 * hub supervisor, API client, shell view model, main window, flyout and tray, and begins serving
 * hub output over the console pipe. Supervisor status changes are posted to the UI thread and
 * pushed to the shell and tray through Apply. Requests from a second instance are posted to the UI
 * thread too. Closing the window does not end the process; in this file only QuitAsync and
 * ExitForUpdateAsync set IsQuitting, dispose the supervisor, cancel the console server and call
 * Shutdown.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.ControlPanel.Localization;
using Jalsavo.ElementsHub.ControlPanel.Settings;
using Jalsavo.ElementsHub.ControlPanel.Tray;
using Jalsavo.ElementsHub.ControlPanel.ViewModels;
using Jalsavo.ElementsHub.ControlPanel.Views;
using Jalsavo.ElementsHub.Runtime;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.ControlPanel;

public partial class App : Application {
    /// <summary>
    /// The default parses an empty argument list; Program replaces it through the init setter.
    /// </summary>
    public ControlPanelOptions Options { get; init; } = ControlPanelOptions.Parse([]);
    public SingleInstance? SingleInstance { get; init; }
    public bool IsQuitting { get; private set; }

    private IClassicDesktopStyleApplicationLifetime? _desktop;
    /// <summary>
    /// Its token is handed to ConsolePipe.Serve and cancelled on quit or update exit.
    /// </summary>
    private readonly CancellationTokenSource _consoleServer = new();

    private HubSupervisor? _supervisor;
    private HubApiClient? _api;
    private ShellViewModel? _shell;
    private HubTray? _tray;
    private MainWindow? _window;
    private TrayFlyout? _flyout;

    /// <summary>
    /// Read by the tray and the commands, so a change from the Settings page applies at once.
    /// </summary>
    public HubSupervisor Supervisor => _supervisor ?? throw new InvalidOperationException("Not initialised.");

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted() {
        // Any other lifetime skips all setup, so no supervisor, tray or window exists and
        // Supervisor throws.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        _desktop = desktop;

        // The tray keeps the Control Panel up when the window is closed; without this the platform
        // quits as soon as the last window is closed.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var settingsStore = new SettingsStore(SettingsStore.DefaultPath);
        var settings = new SettingsViewModel(settingsStore);
        settings.ApplyStored(this);

        _supervisor = new HubSupervisor(Options, new HubRuntimeDirectory(HubRuntimeDirectory.DefaultPath));
        // The base address is read on every call, and is null unless the hub is Running, so the
        // client has no target before start or after stop.
        _api = new HubApiClient(() => _supervisor.Status.State == HubState.Running ? _supervisor.Status.BaseUrl : null);

        _shell = new ShellViewModel(_api, new ConsoleViewModel(_supervisor.Output), settings);
        _window = new MainWindow { DataContext = _shell };
        _flyout = new TrayFlyout { DataContext = _shell };
        _shell.UpdateApplying += () => ExitForUpdateAsync();
        _tray = new HubTray(this);

        ConsolePipe.Serve(_supervisor.Output, _consoleServer.Token);

        // The handler posts to the UI thread before touching view models or the tray.
        _supervisor.StatusChanged += status => Dispatcher.UIThread.Post(() => Apply(status));
        // A language change redraws the tray text from the current status.
        Loc.LanguageChanged += () => _tray?.Update(Supervisor.Status);

        // The first Apply shows the starting status before any StatusChanged event arrives.
        Apply(_supervisor.Status);

        if (!Options.StartMinimized)
            ShowMainWindow();

        SingleInstance?.Listen(
            onActivate: () => Dispatcher.UIThread.Post(ShowMainWindow),
            onQuit: () => Dispatcher.UIThread.Post(() => QuitAsync()),
            onStartHub: requestedBy => Dispatcher.UIThread.Post(() => Supervisor.StartAsync(requestedBy)));

        // A platform shutdown request is cancelled and routed to QuitAsync, which sets IsQuitting
        // before it calls Shutdown, so this handler no longer cancels.
        desktop.ShutdownRequested += (_, e) => {
            if (!IsQuitting) {
                e.Cancel = true;
                _ = QuitAsync();
            }
        };

        // Started only after every handler is attached, so its status changes reach Apply; the
        // task is not awaited.
        _ = _supervisor.InitializeAsync();

        base.OnFrameworkInitializationCompleted();
    }

    private void Apply(HubStatus status) {
        // Posted calls can run after the status has moved on, so the supervisor's current status
        // wins; the argument is used only when there is no supervisor.
        var current = _supervisor?.Status ?? status;

        _shell?.Update(current, _supervisor?.HasLiveOutput ?? false);
        _tray?.Update(current);
    }

    public void ShowMainWindow() {
        if (_window is null)
            return;

        _window.Show();

        // A minimised window is restored before activation so it actually comes to the front.
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;

        _window.Activate();
    }

    /// <summary>
    /// Left click on the tray icon.
    /// </summary>
    public void ToggleFlyout() => _flyout?.Toggle();

    public void ShowPage(ShellPage page) {
        if (_shell is not null)
            _shell.SelectedPage = page;

        ShowMainWindow();
    }

    public async Task StartHubAsync() => await Supervisor.StartAsync();

    public async Task RestartHubAsync() {
        if (!await ConfirmStopOfForeignHubAsync("Confirm.RestartQuestion", "Action.Restart")) return;
        await Supervisor.RestartAsync();
    }

    public async Task StopHubAsync() {
        if (!await ConfirmStopOfForeignHubAsync("Confirm.StopQuestion", "Action.Stop")) return;
        await Supervisor.StopAsync();
    }

    /// <summary>
    /// Only a hub that was adopted needs the check.
    /// </summary>
    private async Task<bool> ConfirmStopOfForeignHubAsync(string questionKey, string actionKey) {
        var status = Supervisor.Status;

        // No prompt when the hub is owned, cannot be stopped, or is already Stopped or Error; only
        // a live adopted hub asks first.
        if (status.IsOwned || !status.CanStop || status.State is HubState.Stopped or HubState.Error)
            return true;

        // The dialog gets the window as owner only when it is visible; otherwise it is passed
        // null.
        bool? visible = _window?.IsVisible; // null before the window exists.

        return await ConfirmDialog.AskAsync(
            visible ?? false ? _window : null,
            Loc.T("Confirm.Foreign") + Environment.NewLine + Environment.NewLine + Loc.T(questionKey),
            Loc.T(actionKey),
            Loc.T("Action.Cancel"));
    }

    /// <summary>
    /// Relative to the hub's own base address, so the port the hub bound is the one that is opened.
    /// </summary>
    public void OpenInBrowser(string relativePath) {
        var baseUrl = Supervisor.Status.BaseUrl;
        if (baseUrl is null)
            return;

        Process.Start(new ProcessStartInfo(new Uri(baseUrl, relativePath).ToString()) { UseShellExecute = true });
    }

    public void OpenLogFolder() {
        string? folder = Supervisor.Status.LogFile is { } logFile
            ? Path.GetDirectoryName(logFile)
            : ControlPanelLog.LogRoot;

        // Nothing is opened when no folder can be worked out or it does not exist yet.
        if (folder is null || !Directory.Exists(folder))
            return;

        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// The hub applies an update. The Control Panel exits in turn, since its files must be
    /// replaced. No confirmation - the user asked to update.
    /// </summary>
    private async Task ExitForUpdateAsync() {
        RLog.Info("The hub applies an update; the Control Panel exits so its files can be replaced.");

        // Set first so the ShutdownRequested handler stops cancelling and QuitAsync returns at
        // once.
        IsQuitting = true;
        _window?.Close();

        // Unlike QuitAsync, StopIfOwnedAsync is not called before the supervisor is disposed.
        if (_supervisor is not null)
            await _supervisor.DisposeAsync();

        await _consoleServer.CancelAsync();

        _api?.Dispose();
        _tray?.Dispose();

        _desktop?.Shutdown();
    }

    public async Task QuitAsync() {
        // Makes repeated quit requests from the tray, a second instance or the platform into
        // no-ops.
        if (IsQuitting) return;
        IsQuitting = true;

        RLog.Info("Quit requested.");

        _window?.Close();

        if (_supervisor is not null) {
            // StopIfOwnedAsync runs before disposal, while the supervisor is still usable.
            await _supervisor.StopIfOwnedAsync();
            await _supervisor.DisposeAsync();
        }

        await _consoleServer.CancelAsync();

        _api?.Dispose();
        _tray?.Dispose();

        _desktop?.Shutdown();
    }
}
