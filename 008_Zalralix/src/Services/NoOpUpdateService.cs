/*
 * Reports an idle updater with no progress and no available version; checks and downloads finish
 * at once without doing anything.
 */
namespace Zalralix.Services;

/// <summary>
/// No-op update service.
/// </summary>
public class NoOpUpdateService : IUpdateService
{
    public UpdateStage Stage => UpdateStage.Idle;
    public int DownloadProgress => 0;
    public string? AvailableVersion => null;
    public event Action? StateChanged;
    public Task CheckForUpdate() => Task.CompletedTask;
    public Task DownloadAndApply() => Task.CompletedTask;
}
