namespace Zalralix.Services;

/// <summary>
/// What happens when Zalralix is closed while the Elements Hub daemon is running.
/// </summary>
public enum ElementsHubExitBehavior
{
    /// <summary>Stop the daemon when Zalralix closes.</summary>
    Stop,

    /// <summary>Ask each time Zalralix closes.</summary>
    Ask,

    /// <summary>Leave the daemon running so tray handovers keep working.</summary>
    KeepRunning
}
