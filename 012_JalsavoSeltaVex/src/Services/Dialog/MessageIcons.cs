namespace Jalsavo.SeltaVex.Services.Dialog
{
    /// <summary>
    /// Message Icons.
    /// </summary>
    public enum MessageIcons
    {
        /// <summary>
        /// No Icon.
        /// </summary>
        None,
        /// <summary>
        /// Information Icon.
        /// </summary>
        Information,
        /// <summary>
        /// Warning Icon.
        /// </summary>
        Warning,
        /// <summary>
        /// Exclamation Icon.
        /// </summary>
        Exclamation,
        /// <summary>
        /// Error Icon.
        /// </summary>
        Error,
        /// <summary>
        /// Question Icon.
        /// </summary>
        Question
    }
}
