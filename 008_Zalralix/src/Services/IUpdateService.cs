namespace Zalralix.Services;

/// <summary>
/// Tracks the app update through its stages.
/// </summary>
public interface IUpdateService
{
    UpdateStage Stage { get; }
    /// <summary>
    /// Download progress is reported as an integer.
    /// </summary>
    int DownloadProgress { get; }
    string AvailableVersion { get; }
    event Action? StateChanged;
    Task CheckForUpdate();
    Task DownloadAndApply();
}
