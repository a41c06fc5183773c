namespace Zalralix.Services;

/// <summary>
/// One state of a live image: whether frames are being received, and if not, why. Carried to those watching as a
/// whole rather than as the individual pieces that make it up, so a reader never sees a state that was never true:
/// a loss with no failure attached, or a pause no command stands behind.
/// </summary>
public sealed record LiveImageStatus(
    LiveImageState State,
    HubActivityKind? PausedFor = null,
    Exception? Failure = null);

/// <summary>Where a live image stands.</summary>
public enum LiveImageState
{
    Starting,
    WaitingForFrame,
    Live,
    Paused,
    Failed
}
