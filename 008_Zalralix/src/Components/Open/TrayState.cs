namespace Zalralix.Components.Open;

/// <summary>
/// Where an automation import in the tray stands.
/// </summary>
public enum TrayState
{
    /// <summary>
    /// Zero value, so a new tray entry starts out detecting.
    /// </summary>
    Detecting,
    Ready,
    Unsupported,
    Waiting,
    Importing,
    Done,
    Failed,
    Skipped,
    Queued,
    Cancelled
}
