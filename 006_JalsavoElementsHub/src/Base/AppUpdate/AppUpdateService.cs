/*
 * Wraps a Velopack UpdateManager to check for, download and apply Hub updates, in that order.
 * CheckForUpdates creates the manager lazily and stores the found release in NewVersion.
 * DownloadUpdate returns false until that has happened, and ApplyUpdate also waits for
 * UpdateDownloaded. ApplyUpdate hands the update to Velopack to install after this process exits,
 * passes restart arguments, then stops the host so the exit actually happens.
 */
using AutomaticInterface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Jalsavo.ElementsHub.Runtime;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Logger;
using System;
using System.Linq;
using System.Threading.Tasks;
using Velopack;

namespace Jalsavo.ElementsHub.Base.AppUpdate;

/// <summary>
/// Checks for, downloads and applies Elements Hub application updates.
/// </summary>
[GenerateAutomaticInterface("", "", false)]
public class AppUpdateService : IAppUpdateService
{
  private readonly IHostApplicationLifetime _hostApplicationLifetime;
  private readonly IConfiguration _configuration;

  /// <summary>
  /// InitializeUpdateManager substitutes the operating-system label for the ###operatingSystem###
  /// placeholder, if present, before the manager is built.
  /// </summary>
  private string _updateUrl;
  private const string _changelogUrl = "https://changelog.example/products/elements-hub";

  private UpdateManager _updateManager;

  /// <summary>
  /// Create an instance.
  /// </summary>
  /// <param name="hostApplicationLifetime"></param>
  /// <param name="configuration"></param>
  public AppUpdateService(IHostApplicationLifetime hostApplicationLifetime, IConfiguration configuration)
  {
    _hostApplicationLifetime = hostApplicationLifetime;
    _configuration = configuration;
    _updateUrl = "https://hub-rc.updates.example";
  }

  /// <inheritdoc />
  public UpdateInfo NewVersion { get; private set; }

  /// <inheritdoc />
  public bool Portable => _updateManager?.IsPortable ?? false;

  /// <inheritdoc />
  public bool Installed => _updateManager?.IsInstalled ?? false;

  /// <inheritdoc />
  public bool UpdateDownloaded { get; private set; }

  /// <inheritdoc />
  public bool UpdateAvailable { get; private set; }

  /// <inheritdoc />
  public bool PendingRestart => _updateManager?.UpdatePendingRestart != null;

  /// <summary>
  /// Initializes first so that Installed and Portable query a real manager instead of falling back
  /// to false on null.
  /// </summary>
  public bool CanBeUpdated
  {
    get
    {
      InitializeUpdateManager();
      return Installed || Portable;
    }
  }

  /// <summary>
  /// Initialize the update manager, if not initialized yet.
  /// </summary>
  private void InitializeUpdateManager()
  {
    // Runs on every call, but once the placeholder is gone the Replace changes nothing, and ??=
    // builds the manager only once, so later URL changes are ignored.
    _updateUrl = _updateUrl.Replace("###operatingSystem###", OperatingSystemHelper.GetOperatingSystemLabel());
    _updateManager ??= new UpdateManager(_updateUrl);
  }

  /// <inheritdoc />
  public async Task<bool> CheckForUpdates()
  {
    try
    {
      // Kept so that a different target version can clear UpdateDownloaded below.
      UpdateInfo oldUpdateInfo = NewVersion;
      InitializeUpdateManager();
      if (!CanBeUpdated)
      {
        RLog.Info("App updates: Software is not installed, no update check possible.");
        return false;
      }

      RLog.Info("App updates: Checking for updates...");
      NewVersion = await _updateManager.CheckForUpdatesAsync();
      // Null means no newer release; UpdateAvailable is not reset here and keeps any earlier true.
      if (NewVersion == null)
      {
        RLog.Info("App updates: No updates found.");
        RLog.Info("Changelog: {changelogUrl}", $"{_changelogUrl}/versions/1.7.0");
        return false;
      }

      UpdateAvailable = true;

      // Example: 1.8.0 was downloaded and the check now finds 1.9.0, so the flag is cleared and
      // ApplyUpdate refuses until the new download. With no earlier result, null differs from any
      // version and the flag is also cleared.
      if (oldUpdateInfo?.TargetFullRelease.Version != NewVersion.TargetFullRelease.Version)
      {
        UpdateDownloaded = false;
      }

      RLog.Warning("App updates: Version {version} available.", NewVersion.TargetFullRelease.Version);
      RLog.Info("Changelog: {changelogUrl}", $"{_changelogUrl}/versions/{NewVersion.TargetFullRelease.Version}?from=1.7.0");
      return true;
    }
    catch (Exception exception)
    {
      RLog.Warning(exception, "App updates: Update check failed.");
      return false;
    }
  }

  /// <inheritdoc />
  public async Task<bool> DownloadUpdate()
  {
    if (_updateManager == null || NewVersion == null)
    {
      return false;
    }

    RLog.Info("App updates: Downloading version {version}...", NewVersion.TargetFullRelease.Version);
    // Exceptions from the download are not caught here, and UpdateDownloaded is set only after it
    // completes.
    await _updateManager.DownloadUpdatesAsync(NewVersion, LogDownloadProgress);

    RLog.Info("App updates: Version {version} downloaded.", NewVersion.TargetFullRelease.Version);
    UpdateDownloaded = true;
    return true;
  }

  /// <inheritdoc />
  public async Task<bool> ApplyUpdate()
  {
    if (_updateManager == null || NewVersion == null || !UpdateDownloaded)
    {
      return false;
    }

    RLog.Info("App updates: Updating to version {version}...", NewVersion.TargetFullRelease.Version);
    string[] arguments = RestartArguments(_configuration);

    // The updater waits for this process to exit, so StopApplication must follow for the update to
    // proceed.
    _updateManager.WaitExitThenApplyUpdates(NewVersion, false, true, arguments);

    RLog.Info("App updates: Version {version} applied, shutting down...", NewVersion.TargetFullRelease.Version);
    _hostApplicationLifetime.StopApplication();
    return true;
  }

  /// <summary>
  /// Compute the arguments for the restarted Hub so that it relaunches the same way it was running.
  /// A control-panel launch is keyed on the panel rather than on this process's command line.
  /// </summary>
  public static string[] RestartArguments(IConfiguration configuration)
  {
    // For a control-panel launch, a null normalized requester yields null arguments, so the
    // restart gets no extra arguments.
    if (configuration["started-by"] == "control-panel")
    {
      string requestedBy = HubStartedBy.NormalizeRequestedBy(configuration["requested-by"]);
      return requestedBy == null ? null : ["--requested-by", requestedBy];
    }

    // Skip(1) drops the executable path, e.g. [exe, "--port", "5000"] becomes ["--restart-hub",
    // "--port", "5000"].
    return ["--restart-hub", .. Environment.GetCommandLineArgs().Skip(1)];
  }

  /// <summary>
  /// Log the download progress in steps of ten percent.
  /// </summary>
  /// <param name="value">The progress in percent.</param>
  internal static void LogDownloadProgress(int value)
  {
    // Only exact multiples are logged: 40 is logged, 37 is not.
    if (value % 10 == 0)
    {
      RLog.Info("{percent,-3}%", value);
    }
  }
}
