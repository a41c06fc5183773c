namespace CorUI.Services
{
    /// <summary>
    /// Process-level notifier for "the system clipboard may have changed". Call <see cref="NotifyChanged"/> right
    /// after every clipboard write (copy, cut).
    /// </summary>
    public interface IClipboardMonitor
    {
        /// <summary>
        /// Notifies listeners that the clipboard was just written.
        /// </summary>
        void NotifyChanged();
    }
}
