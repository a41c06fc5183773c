using System.Collections.Generic;

namespace CorUI.Services
{
    /// <summary>
    /// Receives native drag-and-drop data from the host window.
    /// </summary>
    public interface IWindowDropService
    {
        /// <summary>
        /// Called by the host with the native paths of dropped files.
        /// </summary>
        void NotifyFilesDropped(IReadOnlyList<string> files);
        /// <summary>
        /// Called by the host with dropped plain text.
        /// </summary>
        void NotifyTextDropped(string text);
    }
}
