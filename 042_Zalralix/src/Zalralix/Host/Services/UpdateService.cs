/*
 * Checks a release feed for a newer version through Velopack, downloads it and restarts into it,
 * publishing each step through Stage, DownloadProgress and StateChanged. CheckForUpdate stores the
 * update it finds; DownloadAndApply needs that stored update and does nothing without it.
 */
using System;
using System.Threading.Tasks;
using Jalsavo.SeltaVex.Logger;
using Velopack;
using Zalralix.Services;

namespace Zalralix.Host.Services;

/// <summary>
/// Application updates through Velopack's release feed. A copy that Velopack did not install (a
/// development build) never finds an update.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    public const string FeedUrl = "https://updates.example/zalralix";

    private readonly UpdateManager _manager = new(FeedUrl);
    /// <summary>
    /// Holds the result of the last successful check; null means no update was found or no check
    /// has run.
    /// </summary>
    private UpdateInfo? _update;

    public UpdateStage Stage { get; private set; } = UpdateStage.Idle;

    public int DownloadProgress { get; private set; }

    public string AvailableVersion => _update?.TargetFullRelease.Version.ToString();

    public event Action? StateChanged;

    public async Task CheckForUpdate()
    {
        if (!_manager.IsInstalled)
        {
            return;
        }

        try
        {
            _update = await _manager.CheckForUpdatesAsync();
            SetStage(_update is null ? UpdateStage.Idle : UpdateStage.UpdateAvailable);
        }
        catch (Exception ex)
        {
            // A failed check only logs, and Stage and the earlier _update stay as they were.
            RLog.Warning(ex, "Checking for an update failed");
        }
    }

    /// <summary>Downloads the update found by <see cref="CheckForUpdate"/>, then restarts into it.</summary>
    public async Task DownloadAndApply()
    {
        if (_update is null)
        {
            return;
        }

        try
        {
            SetStage(UpdateStage.Downloading);
            await _manager.DownloadUpdatesAsync(_update, progress =>
            {
                DownloadProgress = progress;
                // Progress updates raise StateChanged without changing Stage.
                StateChanged?.Invoke();
            });
            SetStage(UpdateStage.Applying);
            _manager.ApplyUpdatesAndRestart(_update);
        }
        catch (Exception ex)
        {
            RLog.Error(ex, "Updating to {Version} failed", AvailableVersion);
            // On failure the stage goes back to UpdateAvailable and _update is kept, so the
            // download can be started again.
            SetStage(UpdateStage.UpdateAvailable);
        }
    }

    private void SetStage(UpdateStage stage)
    {
        Stage = stage;
        StateChanged?.Invoke();
    }
}
