using System.Collections.ObjectModel;
using System.Linq;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.ControlPanel.Localization;
using Jalsavo.SeltaVex.Logger;

namespace Jalsavo.ElementsHub.ControlPanel.ViewModels;

/// <summary>
/// View model for the diagnostics screen.
/// </summary>
public sealed class DiagnosticsViewModel : ViewModelBase
{
    private readonly HubApiClient _api;
    private readonly Func<bool> _isRunning;
    private readonly Func<IEnumerable<DeviceItemViewModel>> _devices;
    private readonly SymmetronLauncher _symmetron = new();

    private CancellationTokenSource? _download;
    private double _downloadProgress;
    private bool _isChecking;
    private bool _checkFailed;
    private DateTime? _checkedAt;
    private bool _isDownloading;

    /// <summary>
    /// Initializes a new instance of <see cref="DiagnosticsViewModel"/>.
    /// </summary>
    /// <param name="api">The local hub API client.</param>
    /// <param name="isRunning">Returns a value indicating whether the hub is running.</param>
    /// <param name="devices">Returns the devices reported by the hub.</param>
    public DiagnosticsViewModel(
        HubApiClient api,
        Func<bool> isRunning,
        Func<IEnumerable<DeviceItemViewModel>> devices)
    {
        _api = api;
        _isRunning = isRunning;
        _devices = devices;

        // Check rows hold their own translated text, so they are refreshed separately from this
        // view model's properties.
        Loc.LanguageChanged += () =>
        {
            RaiseAll();
            foreach (SystemCheckItemViewModel check in Checks)
                check.Refresh();
        };
    }

    /// <summary>
    /// Gets the results of the most recent hub-driven device system check.
    /// </summary>
    public ObservableCollection<SystemCheckItemViewModel> Checks { get; } = [];

    /// <summary>
    /// Gets a value indicating whether Symmetron is installed.
    /// </summary>
    public bool IsSymmetronInstalled => _symmetron.IsInstalled;

    /// <summary>
    /// Gets a value indicating whether the installer can be downloaded.
    /// </summary>
    public bool CanDownloadSymmetron => !IsSymmetronInstalled && !IsDownloading;

    /// <summary>
    /// Gets a value indicating whether the installer is downloading.
    /// </summary>
    public bool IsDownloading
    {
        get => _isDownloading;
        private set
        {
            if (Set(ref _isDownloading, value))
                Raise(nameof(CanDownloadSymmetron));
        }
    }

    /// <summary>
    /// Gets the installer download progress.
    /// </summary>
    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => Set(ref _downloadProgress, value);
    }

    /// <summary>
    /// Any reported device whose class starts with "aido", case-insensitively, selects the first
    /// profile; devices with no class never do.
    /// </summary>
    private string ProfileId =>
        _devices().Any(d => d.Info.DeviceClass?.StartsWith("aido", StringComparison.OrdinalIgnoreCase) ?? false)
            ? "eh-aido"
            : "eh-aesthetix";

    /// <summary>
    /// Launches Symmetron.
    /// </summary>
    public void OpenSymmetron()
    {
        // Launch returning false is treated as the tool having gone missing, so install state is
        // re-read for the bindings.
        if (_symmetron.Launch(Loc.Current, ProfileId))
            return;

        Raise(nameof(IsSymmetronInstalled));
        Raise(nameof(CanDownloadSymmetron));
    }

    /// <summary>
    /// Downloads and installs Symmetron.
    /// </summary>
    public async Task DownloadSymmetronAsync()
    {
        if (IsDownloading)
            return;

        // The token source is created before the flag is set so CancelDownload always finds a
        // source while IsDownloading is true.
        _download = new();
        IsDownloading = true;
        DownloadProgress = 0;

        try
        {
            // Progress reports a 0 to 1 fraction; it is scaled to percent, so 0.42 shows as 42.
            // Progress posts back to the UI thread it was created on.
            await _symmetron.DownloadAndInstallAsync(new Progress<double>(value => DownloadProgress = value * 100), _download.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsDownloading = false;
            _download.Dispose();
            _download = null;
            // Installation may have completed or partially changed state, so installed status is
            // re-read whether or not it succeeded.
            Raise(nameof(IsSymmetronInstalled));
            Raise(nameof(CanDownloadSymmetron));
        }
    }

    /// <summary>
    /// Cancels the current download.
    /// </summary>
    public void CancelDownload() => _download?.Cancel();

    /// <summary>
    /// Refreshes state that can change outside the app.
    /// </summary>
    public void Refresh()
    {
        Raise(nameof(IsSymmetronInstalled));
        Raise(nameof(CanDownloadSymmetron));
    }

    /// <summary>
    /// Gets a value indicating whether the device system check request is in progress.
    /// </summary>
    public bool IsChecking
    {
        get => _isChecking;
        private set
        {
            if (Set(ref _isChecking, value))
                Raise(nameof(CanRunChecks));
        }
    }

    /// <summary>
    /// Gets a value indicating whether the device system check can be run.
    /// </summary>
    public bool CanRunChecks => _isRunning() && !IsChecking;

    /// <summary>
    /// Gets a value indicating whether there are check results to show.
    /// </summary>
    public bool HasChecks => Checks.Count > 0;

    /// <summary>
    /// Gets the line describing the most recent check run.
    /// </summary>
    public string CheckStatusText
    {
        get
        {
            if (!_isRunning())
                return Loc.T("Diagnostics.Checks.Offline");

            if (_checkFailed)
                return Loc.T("Diagnostics.Checks.Failed");

            // Time is the local clock at the moment results arrived, formatted like 2025-01-31
            // 14:05.
            return _checkedAt is { } when
                ? Loc.F("Diagnostics.Checks.RunAt", when.ToString("yyyy-MM-dd HH:mm"))
                : Loc.T("Diagnostics.Checks.NotRun");
        }
    }

    /// <summary>
    /// Re-evaluates the controls bound to hub state.
    /// </summary>
    public void HubStateChanged()
    {
        Raise(nameof(CanRunChecks));
        Raise(nameof(CheckStatusText));
    }

    /// <summary>
    /// Runs the device-driven system diagnostics through the hub.
    /// </summary>
    public async Task RunChecksAsync()
    {
        if (!CanRunChecks)
            return;

        IsChecking = true;
        try
        {
            SystemCheckRunInfo? result = await _api.RunSystemChecksAsync().ConfigureAwait(true);
            // A null result marks the run as failed but keeps the previous results on screen
            // instead of clearing them.
            _checkFailed = result is null;

            if (result is not null)
            {
                // Rows are only replaced when a result arrives, so the list always reflects one
                // complete run.
                Checks.Clear();
                foreach (SystemCheckResultInfo run in result.Runs)
                    Checks.Add(new(run));

                _checkedAt = DateTime.Now;
                RLog.Info("System check run: passed {passed}, {count} checks.", result.Passed, result.Runs.Count);
            }
        }
        finally
        {
            IsChecking = false;
            Raise(nameof(HasChecks));
            Raise(nameof(CheckStatusText));
        }
    }
}

/// <summary>
/// One system check row.
/// </summary>
public sealed class SystemCheckItemViewModel(SystemCheckResultInfo result) : ViewModelBase
{
    private SystemCheckResultInfo _result = result;

    /// <summary>
    /// Gets the check name.
    /// </summary>
    public string Name => _result.Name ?? Loc.F("Diagnostics.Checks.Unnamed", _result.RunIdentifier);

    /// <summary>
    /// Gets the details, with the device's own emoji status markers removed.
    /// </summary>
    public string Details => string.Join(Environment.NewLine,
        (_result.Details ?? string.Empty).Replace("\r\n", "\n").Split('\n')
            .Select(line => line.TrimStart('☑', '✅', '❌', '⚠', '\uFE0F', ' ')));

    /// <summary>
    /// Gets a value indicating whether the check passed.
    /// </summary>
    public bool IsPassed => _result.Status == "passed";

    /// <summary>
    /// Gets a value indicating whether the check passed with warnings.
    /// </summary>
    public bool IsWarning => _result.Status == "warning";

    /// <summary>
    /// Gets a value indicating whether the check failed.
    /// </summary>
    public bool IsFailed => _result.Status is "failed" or "error";

    /// <summary>
    /// Gets the status icon.
    /// </summary>
    public FluentIcons.Common.Icon Icon => IsPassed ? FluentIcons.Common.Icon.Checkmark
        : IsWarning ? FluentIcons.Common.Icon.Warning
        : IsFailed ? FluentIcons.Common.Icon.ErrorCircle
        : FluentIcons.Common.Icon.Question;

    /// <summary>
    /// Re-evaluates translated text.
    /// </summary>
    public void Refresh() => RaiseAll();
}
