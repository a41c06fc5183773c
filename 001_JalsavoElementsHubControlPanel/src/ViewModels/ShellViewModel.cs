/*
 * Holds hub state for the main window and the tray flyout, tracks the selected page and owns the
 * pages' view models. Update takes each new HubStatus, re-raises every property and starts a
 * refresh that reads devices and licence sources from the hub API while it runs, or clears both
 * lists otherwise. A one-second timer re-raises Uptime and repeats that refresh at least three
 * seconds apart while the hub runs, and a flag keeps two refreshes from overlapping. An update
 * check starts when the hub changes to running and no check has completed yet. InstallUpdateAsync
 * downloads, asks the hub to apply the update, then raises UpdateApplying.
 */
using Avalonia.Threading;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.ControlPanel.Localization;

namespace Jalsavo.ElementsHub.ControlPanel.ViewModels;

/// <summary>
/// The main window's and the tray flyout's view model: hub state, page selection and the pages'
/// own view models.
/// </summary>
public sealed class ShellViewModel : ViewModelBase
{
    /// <summary>
    /// Minimum gap between timer refreshes. _lastRefresh is stamped when a refresh begins, so with
    /// one-second ticks a refresh starts on the first tick at least 3 s after the previous one
    /// began.
    /// </summary>
    private static readonly TimeSpan _refreshInterval = TimeSpan.FromSeconds(3);

    private readonly HubApiClient _api;
    private HubStatus _status = new();
    private ShellPage _selectedPage;
    private bool _isWindowVisible;
    private UpdateInfo? _update;
    private bool _updateChecked;
    private bool _isUpdateBusy;
    /// <summary>
    /// Set for the whole of RefreshAsync; a call that finds it set returns at once instead of
    /// reading alongside the running one.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// MinValue lets the first tick's interval check pass.
    /// </summary>
    private DateTime _lastRefresh = DateTime.MinValue;

    public ShellViewModel(HubApiClient api, ConsoleViewModel console, SettingsViewModel settings)
    {
        _api = api;
        Console = console;
        Settings = settings;
        // Passed as delegates, so Diagnostics reads the current running state and device list each
        // time it asks.
        Diagnostics = new DiagnosticsViewModel(api, () => IsRunning, () => Devices.VisibleDevices);

        // Ticks every second for the uptime; the hub lists are read every few seconds while it runs.
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            Raise(nameof(Uptime));
            // Only a running hub is polled; when it stops, the refresh started by Update clears
            // the lists.
            if (IsRunning && DateTime.UtcNow - _lastRefresh >= _refreshInterval)
                _ = RefreshAsync();
        };
        timer.Start();

        Loc.LanguageChanged += RaiseAll;
    }

    /// <summary>Raised when the hub starts applying an update, so the panel exits in turn.</summary>
    public event Action? UpdateApplying;

    public ConsoleViewModel Console { get; }
    public SettingsViewModel Settings { get; }
    public DevicesViewModel Devices { get; } = new();
    public LicencesViewModel Licences { get; } = new();
    public DiagnosticsViewModel Diagnostics { get; }

    public HubStatus Status => _status;

    public bool IsWindowVisible
    {
        get => _isWindowVisible;
        set => Set(ref _isWindowVisible, value);
    }

    public ShellPage SelectedPage
    {
        get => _selectedPage;
        set
        {
            // Set returns false for the page already shown, so reselecting it raises nothing and
            // does not refresh Diagnostics.
            if (!Set(ref _selectedPage, value))
                return;

            // Every Is…Selected flag depends on the page, so all properties are raised.
            RaiseAll();
            if (value == ShellPage.Diagnostics)
                Diagnostics.Refresh();
        }
    }

    public bool IsOverviewSelected { get => Is(ShellPage.Overview); set => Select(ShellPage.Overview, value); }
    public bool IsDevicesSelected { get => Is(ShellPage.Devices); set => Select(ShellPage.Devices, value); }
    public bool IsConsoleSelected { get => Is(ShellPage.Console); set => Select(ShellPage.Console, value); }
    public bool IsUpdatesSelected { get => Is(ShellPage.Updates); set => Select(ShellPage.Updates, value); }
    public bool IsLicencesSelected { get => Is(ShellPage.Licences); set => Select(ShellPage.Licences, value); }
    public bool IsDiagnosticsSelected { get => Is(ShellPage.Diagnostics); set => Select(ShellPage.Diagnostics, value); }
    public bool IsSettingsSelected { get => Is(ShellPage.Settings); set => Select(ShellPage.Settings, value); }

    private bool Is(ShellPage page) => _selectedPage == page;

    /// <summary>
    /// Radio buttons report false for the page they leave; only true selects.
    /// </summary>
    private void Select(ShellPage page, bool value)
    {
        if (value)
            SelectedPage = page;
    }

    // ─── Hub state ───────────────────────────────────────────────────────

    public bool IsRunning => _status.State == HubState.Running;
    public bool IsBusy => _status.State is HubState.Starting or HubState.Stopping;
    public bool HasError => _status.State == HubState.Error;
    /// <summary>
    /// Error counts as stopped, so Start is offered again after a failure.
    /// </summary>
    public bool IsStopped => _status.State is HubState.Stopped or HubState.NotStarted or HubState.Error;
    public bool CanStart => IsStopped;
    /// <summary>
    /// The is-pattern binds before &amp;&amp;: stopping needs the status to allow it and the state
    /// to be Running or Error.
    /// </summary>
    public bool CanStop => _status.CanStop && _status.State is HubState.Running or HubState.Error;
    public bool CanRestart => IsRunning && _status.CanStop;
    public bool CanManage => IsRunning;
    public bool IsApiAvailable => IsRunning;

    /// <summary>
    /// NotStarted reuses the Stopped texts; Running, for example, reads the keys "State.Running"
    /// and "Title.Running".
    /// </summary>
    private string StateKey => _status.State == HubState.NotStarted ? nameof(HubState.Stopped) : _status.State.ToString();

    public string StatusText => Loc.T("State." + StateKey);

    public string StatusTitle => Loc.T("Title." + StateKey);

    /// <summary>
    /// A message from the hub wins; without one only a running hub gets a detail line.
    /// </summary>
    public string StatusDetail => _status.Message is { } message
        ? MessageText(message)
        : IsRunning ? Loc.T("Detail.Running") : string.Empty;

    public string LastError => HasError && _status.Message is { } message ? MessageText(message) : string.Empty;

    public string InternalLabel => IsRunning && _status.IsOwned ? Loc.T("Tray.Internal") : string.Empty;

    public string? ApiUrl => IsRunning ? _status.BaseUrl?.ToString() : null;
    public bool HasApiUrl => ApiUrl is not null;
    public bool ShowUrl => HasApiUrl;
    public string UrlText => ApiUrl ?? string.Empty;

    public int DeviceCount => Devices.VisibleDevices.Count;
    public bool HasDevices => DeviceCount > 0;

    public string Uptime => IsRunning && _status.StartedAt is { } started
        ? FormatUptime(DateTimeOffset.Now - started)
        : "–";

    public string Version => _status.Version ?? "–";

    /// <summary>
    /// Shown only for a running or failed hub that has a process id: owned hubs name the control
    /// panel, and the requester when known; any other is external.
    /// </summary>
    public string StartedBy => _status.State is HubState.Running or HubState.Error && _status.ProcessId is not null
        ? _status.IsOwned
            ? _status.RequestedBy is { } requestedBy ? Loc.F("StartedBy.ControlPanelFor", requestedBy) : Loc.T("StartedBy.ControlPanel")
            : Loc.T("StartedBy.External")
        : "–";

    public string VersionText => Loc.F("Settings.Version", SettingsViewModel.ControlPanelVersion);

    private static string MessageText(HubMessage message) => Loc.F(message.Key, message.Args);

    /// <summary>
    /// Shows the two largest units: 1 day 3 h 20 m gives "1d 3h", 2 h 5 m 9 s gives "2h 5m" and 45
    /// s gives "0m 45s".
    /// </summary>
    private static string FormatUptime(TimeSpan uptime) => uptime.TotalDays >= 1
        ? $"{(int)uptime.TotalDays}d {uptime.Hours}h"
        : uptime.TotalHours >= 1 ? $"{(int)uptime.TotalHours}h {uptime.Minutes}m" : $"{uptime.Minutes}m {uptime.Seconds}s";

    /// <summary>
    /// Takes a new hub status; on the UI thread.
    /// </summary>
    public void Update(HubStatus status, bool hasLiveOutput)
    {
        // Compares the old and the new state, so it must run before _status is replaced.
        bool started = status.State == HubState.Running && _status.State != HubState.Running;
        _status = status;
        Console.HasLiveOutput = hasLiveOutput;

        RaiseAll();
        Diagnostics.HubStateChanged();
        // Refreshes the lists at once on every status change instead of waiting for the timer.
        _ = RefreshAsync();

        // Updates are checked once each time the hub comes up.
        if (started && !_updateChecked)
            _ = CheckForUpdatesAsync();
    }

    private async Task RefreshAsync()
    {
        if (_refreshing)
            return;

        _refreshing = true;
        _lastRefresh = DateTime.UtcNow;
        try
        {
            if (IsRunning)
            {
                Devices.Update(await _api.GetDevicesAsync());
                Licences.Update(await _api.GetLicenceSourcesAsync());
            }
            else
            {
                Devices.Update(null);
                Licences.Update(null);
            }

            // The device count comes from Devices, which changes after Update's RaiseAll, so it is
            // raised again here.
            Raise(nameof(DeviceCount));
            Raise(nameof(HasDevices));
        }
        finally
        {
            _refreshing = false;
        }
    }

    // ─── Updates ─────────────────────────────────────────────────────────

    public string InstalledVersion => _update?.CurrentVersion ?? _status.Version ?? "–";

    /// <summary>
    /// _update outlives the hub, so an update is offered only while the hub runs.
    /// </summary>
    public bool IsUpdateAvailable => IsRunning && _update is { UpdateAvailable: true };

    public bool IsUpdateBusy
    {
        get => _isUpdateBusy;
        private set
        {
            // CanCheckForUpdates depends on the busy flag, so it is raised with it.
            if (Set(ref _isUpdateBusy, value))
                Raise(nameof(CanCheckForUpdates));
        }
    }

    public bool CanCheckForUpdates => IsRunning && !IsUpdateBusy;

    /// <summary>
    /// Checked in order: offline, not yet checked, a null answer taken as failure, downloaded
    /// before merely available.
    /// </summary>
    public string UpdateStatusText =>
        !IsRunning ? Loc.T("Updates.Offline")
        : !_updateChecked ? Loc.T("Updates.NotChecked")
        : _update is null ? Loc.T("Updates.Failed")
        : _update.UpdateDownloaded ? Loc.F("Updates.Downloaded", _update.AvailableVersion)
        : _update.UpdateAvailable ? Loc.F("Updates.Available", _update.AvailableVersion)
        : Loc.T("Updates.UpToDate");

    public string UpdateDetailText =>
        _update is null ? string.Empty
        : _update.Portable ? Loc.T("Updates.Portable")
        : !_update.Installed ? Loc.T("Updates.NotInstalled")
        : string.Empty;

    public async Task CheckForUpdatesAsync()
    {
        // Does nothing while the hub is down or a check or install is under way.
        if (!CanCheckForUpdates)
            return;

        IsUpdateBusy = true;
        try
        {
            _update = await _api.CheckForUpdatesAsync();
            // Set only after the call returns; if it throws, the flag stays false and the next
            // start of the hub checks again.
            _updateChecked = true;
        }
        finally
        {
            IsUpdateBusy = false;
            // In finally, so the update texts change even when the check throws.
            RaiseAll();
        }
    }

    /// <summary>
    /// Downloads the update when needed, then has the hub apply it and restart; the panel exits
    /// in turn, since its files are replaced as well.
    /// </summary>
    public async Task InstallUpdateAsync()
    {
        if (!IsUpdateAvailable || IsUpdateBusy)
            return;

        IsUpdateBusy = true;
        try
        {
            if (_update is not { UpdateDownloaded: true })
                _update = await _api.RunUpdateActionAsync("download") ?? _update;

            if (_update is { UpdateDownloaded: true })
            {
                // The hub exits while it applies the update, so the answer may never come.
                Task apply = _api.RunUpdateActionAsync("applyAndRestart");
                // Waits for the apply answer for at most two seconds, then raises UpdateApplying
                // either way.
                await Task.WhenAny(apply, Task.Delay(TimeSpan.FromSeconds(2)));
                UpdateApplying?.Invoke();
            }
        }
        finally
        {
            IsUpdateBusy = false;
            RaiseAll();
        }
    }
}
