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

    /// <summary>Work the restart waits for (see <see cref="WorkInProgress"/>); none unless the host tracks it.</summary>
    IReadOnlyList<string> WaitingFor => [];

    /// <summary>Whether the update under way can still be called off.</summary>
    bool CanCancel => false;

    void Cancel() { }
}
