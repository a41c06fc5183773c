namespace CorUI.Services.Window
{
    /// <summary>
    /// Process-global tracker for the id of the last window that notified CorUI of
    /// activation, so components can resolve which window is currently in focus.
    /// </summary>
    public interface IActiveWindowTracker
    {
        /// <summary>
        /// Id of the window that most recently reported activation.
        /// </summary>
        string ActiveWindowId { get; }
    }
}
